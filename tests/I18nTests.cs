/*
 * Checks that I18n.Init reads TORDENIA_LANG. en-US selects English with the region dropped, while
 * an unsupported es falls back to German.
 */
using System;
using Xunit;

namespace DrameZo.Tests
{
    public class I18nTests
    {
        [Fact]
        public void SpracheAusUmgebungSonstDeutsch()
        {
            try
            {
                Environment.SetEnvironmentVariable("TORDENIA_LANG", "en-US");
                I18n.Init();
                Assert.Equal("en", I18n.Lang);
                Assert.Equal("Quit Tordenia", I18n.T("menu_quit"));

                Environment.SetEnvironmentVariable("TORDENIA_LANG", "es");
                I18n.Init();
                Assert.Equal("Tordenia beenden", I18n.T("menu_quit"));
            }
            finally
            {
                // Clearing the variable and running Init again resets the shared static language
                // for the tests that follow.
                Environment.SetEnvironmentVariable("TORDENIA_LANG", null);
                I18n.Init();
            }
        }
    }
}
