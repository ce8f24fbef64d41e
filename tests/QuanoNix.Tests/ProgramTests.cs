/*
 * Covers user levels and login, loading and switching of translated texts, reading and writing the
 * stored configuration, and the formatting of logged exceptions. Tests that change shared state
 * restore it in finally blocks: the thread cultures, the stored settings and the static message
 * event.
 */
using System;
using System.Globalization;
using System.Threading;
using CommonWPF.Localization;
using Device;
using QuanoNix;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void User_RefusesAWrongPasswordAndKeepsTheLevel()
    {
        var user = new User() { CurrentUserLevel = UserLevel.DRALEVOAdmin };

        // Both wrong-password attempts return false and leave the level, and the flag derived from
        // it, unchanged.
        Assert.False(user.Login(UserLevel.Admin, "wrong"));
        Assert.False(user.Login(UserLevel.DRALEVOAdminCCMS, "wrong"));
        Assert.Equal(UserLevel.DRALEVOAdmin, user.CurrentUserLevel);
        Assert.True(user.DralevoAdminLoggedIn);
    }

    [Fact]
    public void User_LogoutClearsEveryLevelFlag()
    {
        var user = new User() { CurrentUserLevel = UserLevel.DRALEVOAdminCCMS };
        // DRALEVOAdminCCMS turns all three level flags on at once.
        Assert.True(user.AdminLoggedIn && user.DralevoAdminLoggedIn && user.DralevoAdminLoggedInCCMS);

        user.Logout();

        Assert.Equal(UserLevel.User, user.CurrentUserLevel);
        Assert.False(user.AdminLoggedIn || user.DralevoAdminLoggedIn || user.DralevoAdminLoggedInCCMS);
    }

    [Fact]
    public void LocText_ReadsTheLanguageFilesAndSwitchesOnceALanguage()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        var uiCulture = Thread.CurrentThread.CurrentUICulture;
        try
        {
            var locText = new LocText();
            int changes = 0;
            // The handler counts events and checks that each one carries "en". The first
            // activation ("de") and the repeated "en" must therefore raise none.
            locText.LanguageChangedEvent += (sender, e) => { changes++; Assert.Equal("en", e.LanguageIdentifier); };

            locText.ActivateLanguage("de");
            Assert.Equal("Verbinden", locText.Localizer.GetText("Connect"));
            locText.ActivateLanguage("en");
            locText.ActivateLanguage("en");

            Assert.Equal(1, changes);
            Assert.Equal("Connect", locText.Localizer.GetText("Connect"));
            Assert.Equal("Trennen", locText.Localizer.GetTextByLanguageId("de", "Disconnect"));
            // A key without a translation comes back unchanged.
            Assert.Equal("Module_3_Bit_0", locText.Localizer.GetText("Module_3_Bit_0"));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = uiCulture;
        }
    }

    [Fact]
    public void ConfigurationDataStoreHandler_WritesAndReadsTheSettings()
    {
        var handler = new ConfigurationDataStoreHandler();
        var saved = new ConfigurationDataStore();
        handler.ReadConfiguration(saved);
        // The stored settings put the CCM application at sector 128 and the CCMS parameters at
        // sector 11, the numbers the flash tests expect in their erase commands.
        Assert.Equal(128u, saved.ApplicationStartAddress / saved.SectorSize);
        Assert.Equal(11u, saved.ParameterStartAddress_CCMS / saved.SectorSize_CCMS);

        try
        {
            var store = new ConfigurationDataStore();
            handler.ReadConfiguration(store);
            store.DeviceIdentifier = 7;
            store.LogDataPath = "logs";
            handler.WriteConfiguration(store);

            var read = new ConfigurationDataStore();
            handler.ReadConfiguration(read);
            Assert.Equal(7, read.DeviceIdentifier);
            Assert.Equal("logs", read.LogDataPath);
            Assert.Equal(store.ParameterBackupStartAddress, read.ParameterBackupStartAddress);
        }
        finally
        {
            // Writing back the settings read before the test leaves the stored configuration as it
            // was found, even when an assertion fails.
            handler.WriteConfiguration(saved);
        }
    }

    [Fact]
    public void MessageLogger_AddExceptionListsHeaderAndEveryInnerMessage()
    {
        string text = null;
        // Only messages with the "Flash failed" header are kept, since the static event may carry
        // other messages raised meanwhile.
        MessageLogger.NewMessageReceivedDelegate receive = (header, message) => { if (header == "Flash failed") text = message; };
        MessageLogger.NewMessageReceived += receive;
        try
        {
            MessageLogger.AddException("Flash failed", new Exception("outer", new Exception("inner")));
        }
        finally
        {
            MessageLogger.NewMessageReceived -= receive;
        }

        // The text is the header followed by each exception message, from outer to inner, one per
        // line.
        Assert.Equal(string.Join(Environment.NewLine, "Flash failed", "outer", "inner"), text);
    }
}
