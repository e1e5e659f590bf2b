/*
 * Makes a temporary site folder with a web.config that holds an old connection string. It creates
 * a site over it and adds a second host through IISConfig, then reads the site back through
 * ServerManager.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;
using StormCMS.IIS;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>IISConfig against the in-memory IIS stand-in (stubs/Microsoft.Web.Administration).</summary>
    public class IISConfigTests
    {
        [Fact]
        public void CreateSite_AddsSiteBindingsPoolAndConnectionString()
        {
            string dir = Path.Combine(Path.GetTempPath(), "stormcms-iis-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string webConfig = Path.Combine(dir, "web.config");
            File.WriteAllText(webConfig, "<configuration><appSettings><add key=\"ConnectionString\" value=\"old\" /></appSettings></configuration>");

            IISConfig.CreateSite("example.cz", dir, "Host=db;Database=example", false, "devel.local", "v4.0");
            IISConfig.AddBinding("example.cz", "shop.cz");

            Assert.True(IISConfig.SiteExist("example.cz"));
            Site site = new ServerManager().Sites["example.cz"];
            Assert.Equal(new[] { "example.cz", "www.example.cz", "example.devel.local", "shop.cz", "www.shop.cz" }, site.Bindings.Select(b => b.Host));
            Assert.Equal("example.cz_pool", site.Applications[0].ApplicationPoolName);
            Assert.Contains("value=\"Host=db;Database=example\"", File.ReadAllText(webConfig));
            Directory.Delete(dir, true);
        }
    }
}
