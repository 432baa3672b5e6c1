using System;
using System.IO;
using LorneRen;
using Xunit;

namespace ZalviVan.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void VersionOfRefusesMalformedVersions()
        {
            Assert.Equal(new Version(1, 2, 3, 4), Updates.VersionOf("1.2.3.4"));
            Assert.Throws<InvalidDataException>(() => Updates.VersionOf("1.2.3"));
        }
    }
}
