namespace GalsaVan.Tests;
public class SmokeTests { [Fact] public void Runs() => Assert.True(true); }
