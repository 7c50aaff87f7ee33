namespace TerraSharp.Tests;
