/*
 * Drives the startup notice, the Settings dialogs and the Help menu of the main window, working on
 * the real settings, device and rotation files. The constructor snapshots those files and Dispose
 * writes them back, deletes them, clears the ad folders, and resets the palette and the language.
 * Item finds a menu entry by its translated text, and Ads builds an ad set as JSON. Each dialog
 * handler is invoked only after Gui.DismissNextModal has been given the callback that fills in and
 * closes that dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LANVETIA.App;
using Xunit;

// The startup notice, the Settings menu and the Help menu, through the main
// window's own handlers. The settings, device and rotation files are put back afterwards.
public class SettingsTests : IDisposable
{
    private static readonly string Bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ad", "en");
    private static readonly string Rotation = Path.Combine(StartupAds.Root, "rotation.json"), Log = Path.Combine(StartupAds.Root, "diagnostic.log");
    /// <summary>
    /// The order matters: index 1 is device.txt, which the settings test compares against the
    /// engine, and before holds one entry for each path.
    /// </summary>
    private readonly string[] kept = { Cli.AppearanceSettings.FilePath, Path.Combine(Path.GetDirectoryName(Cli.AppearanceSettings.FilePath), "device.txt"), Rotation };
    private readonly byte[][] before;
    private readonly string language = Locales.Lang, root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// A null entry marks a file that did not exist, so Dispose deletes it instead of restoring it.
    /// </summary>
    public SettingsTests() { before = kept.Select(p => File.Exists(p) ? File.ReadAllBytes(p) : null).ToArray(); }
    public void Dispose()
    {
        for (int i = 0; i < kept.Length; i++)
            if (before[i] != null) File.WriteAllBytes(kept[i], before[i]); else File.Delete(kept[i]);
        File.Delete(Path.Combine(StartupAds.Root, "en.json"));
        if (Directory.Exists(Bundled)) Directory.Delete(Bundled, true);
        // The parent Ad folder is removed only when nothing else is left in it.
        if (Directory.Exists(Path.GetDirectoryName(Bundled)) && !Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(Bundled)).Any()) Directory.Delete(Path.GetDirectoryName(Bundled));
        // The palette is reset from the default settings, because the settings test switches to
        // the light theme.
        DarkTheme.SetPalette(Cli.AppearanceSettings.LoadDefault().LightTheme);
        Locales.Lang = language;
        Directory.Delete(root, true);
    }

    private static ToolStripMenuItem Item(MainWindow window, string key)
    {
        Func<ToolStripItemCollection, ToolStripMenuItem> find = null;
        // Depth first, in menu order: each item is kept if its text equals the key's translation
        // in the current language, otherwise its dropdown is searched; the first non-null wins,
        // and null comes back when nothing matches.
        find = items => items.OfType<ToolStripMenuItem>().Select(i => i.Text == Locales.Translate(key) ? i : find(i.DropDownItems)).FirstOrDefault(i => i != null);
        return find(window.MainMenuStrip.Items);
    }
    private static string Ads(params string[] ids)
    {
        string data = "";
        using (var bitmap = new Bitmap(80, 45))
        using (var stream = new MemoryStream()) { bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png); data = Convert.ToBase64String(stream.ToArray()); }
        return "{\"version\":\"1\",\"enabled\":true,\"ads\":[" + string.Join(",", ids.Select(id => "{\"id\":\"" + id + "\",\"image\":\"https://img.example/" + id +
            "\",\"link\":\"https://shop.example/" + id + "\"" + (id[0] == 'b' ? "" : ",\"data\":\"" + data + "\"") + "}")) + "]}";
    }

    [Fact]
    public void NoticeTakesTheDownloadedSetOverTheBundledOneOverTheCardsAndKeepsItsPlace()
    {
        Directory.CreateDirectory(Bundled);
        // The bundled set, b1 and b2, comes with two JPEG product pictures beside it.
        File.WriteAllText(Path.Combine(Bundled, "products.json"), Ads("b1", "b2"));
        foreach (string name in new[] { "product1.jpg", "product2.jpg" })
            using (var bitmap = new Bitmap(80, 45)) bitmap.Save(Path.Combine(Bundled, name), System.Drawing.Imaging.ImageFormat.Jpeg);
        Directory.CreateDirectory(StartupAds.Root);
        File.WriteAllText(Path.Combine(StartupAds.Root, "en.json"), Ads("c1", "c2", "c3"));
        // Shown already today: each display is the 2-second one of a single entry.
        File.WriteAllText(Rotation, "{\"lastDate\":\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\"}");

        StartupAds.ShowDaily("en");
        // The downloaded set wins over the bundled one, so the first entry, c1, is recorded as
        // shown.
        Assert.Contains("\"enShown\":[\"c1\"]", File.ReadAllText(Rotation));
        // Without the downloaded set, the bundled one goes on from the saved place (index 1).
        File.Delete(Path.Combine(StartupAds.Root, "en.json"));
        StartupAds.ShowDaily("en");
        Assert.Contains("\"enShown\":[\"b2\"],\"zhBundled\":false,\"enBundled\":true", File.ReadAllText(Rotation));
        Directory.Delete(Bundled, true);
        // With both sets gone, the log's last display line must end with the brand fallback, still
        // at 2 seconds.
        StartupAds.ShowDaily("en");
        Assert.EndsWith("Display [en]: 2s; brand fallback", File.ReadAllLines(Log).Last(l => l.Contains("Display [")));
    }

    [Fact]
    public void SettingsComeBackAtTheNextStartAndThreadsStayForTheSession()
    {
        // free is filled inside the cache dialog's callback and checked only after the window is
        // closed.
        string cache = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName, free = null;
        using (var window = Gui.OpenMain())
        {
            Gui.DismissNextModal(DialogResult.OK, f => ((DeviceSettingsDialog)f).Choices.SelectedIndex = 0);
            Gui.Call(window, "ShowDeviceSettings");
            Gui.DismissNextModal(DialogResult.OK, f => Gui.Field<RadioButton>(f, "_friendly").Checked = true);
            Gui.Call(window, "ShowGpuModeSettings");
            Gui.DismissNextModal(DialogResult.OK, f => ((ThreadSettingsDialog)f).Count.Value = 1);
            Gui.Call(window, "ShowThreadSettings");
            Gui.DismissNextModal(DialogResult.OK, f => ((ImageSettingsDialog)f).Format.SelectedIndex = 2);
            Gui.Call(window, "ShowImageSettings");
            Gui.DismissNextModal(DialogResult.OK, f =>
            {
                Gui.Field<TextBox>(f, "_path").Text = cache;
                free = Gui.Field<Label>(f, "_free").Text;
                f.AcceptButton.PerformClick();
            });
            Gui.Call(window, "ShowCacheSettings");
            Item(window, "quality_chroma").PerformClick();
            Item(window, "theme_light").PerformClick();
            // The thread count of 1 applies to this session.
            Assert.Equal(1, Gui.Field<int>(window, "_threadCount"));
        }
        // The pattern needs one digit, a point and one digit before " GB"; it matches anywhere in
        // the text, so "123.4 GB" passes too.
        Assert.Matches(@"\d\.\d GB", free);
        byte[] device = new byte[1024];
        // The device chosen at index 0 must be written, as its engine description, into
        // device.txt.
        Engine.lanvetia_device_description(0, device, device.Length);
        Assert.Equal(Engine.GetString(device), File.ReadAllText(kept[1]));

        using (var window = Gui.OpenMain())
        {
            var saved = Gui.Field<Cli.AppearanceSettings>(window, "_preferences");
            // EdgeProfiles is never toggled here, so it must still be on after the restart.
            Assert.True(saved.GpuFriendly && saved.LightTheme && DarkTheme.IsLight && !saved.UseChroma && saved.EdgeProfiles);
            Assert.True(Item(window, "theme_light").Checked && !Item(window, "quality_chroma").Checked);
            // Format index 2 comes back as "tif", and the GPU-friendly flag and the cache folder
            // are also exported as environment variables.
            Assert.Equal(new[] { "tif", cache, "1", cache }, new[] { saved.OutputFormat, saved.CacheDirectory,
                Environment.GetEnvironmentVariable("LANVETIA_GPU_FRIENDLY"), Environment.GetEnvironmentVariable("LANVETIA_CACHE_DIR") });
            // Threads are not saved: the new window starts again at the processor count.
            Assert.Equal(Environment.ProcessorCount, Gui.Field<int>(window, "_threadCount"));
            // The quality flags reach the render: chroma (DMap) off, edge profiles (PMax) on.
            foreach (int method in new[] { 1, 0 })
            {
                var options = Engine.RenderOptions.Create();
                options.Method = method;
                var args = new object[] { options };
                Gui.Call(window, "SetQualityOptions", args);
                // Traced: method 1 leaves Reserved[3] at 0 and method 0 sets it to 1.
                Assert.Equal(method == 1 ? 0 : 1, ((Engine.RenderOptions)args[0]).Reserved[3]);
            }
        }
    }

    [Fact]
    public void CacheFolderThatIsMissingHasNoFreeSpaceAndIsRefused()
    {
        string missing = Path.Combine(root, "missing");
        // A folder that does not exist reports the translated unavailable text instead of a size.
        Assert.Equal(Locales.Translate("cache_unavailable"), App.Appearance.AppearanceSettings.GetFreeSpaceText(missing));
        Assert.Throws<DirectoryNotFoundException>(() => App.Appearance.AppearanceSettings.ValidateCacheDirectory(missing));
    }

    [Fact]
    public void LanguageChosenInTheWindowRelabelsItAndHoldsAtTheNextStart()
    {
        using (var window = Gui.OpenMain())
        {
            Item(window, "action_lang_zh").PerformClick();
            // Items[2] is the third top-level menu, whose label follows the language just chosen.
            Assert.Equal("设置", window.MainMenuStrip.Items[2].Text);
            Item(window, "action_lang_en").PerformClick();
            Assert.Equal("Settings", window.MainMenuStrip.Items[2].Text);
        }
        // The program started again, on a Chinese system, shows its notice in the saved language.
        int lines = File.Exists(Log) ? File.ReadAllLines(Log).Length : 0;
        Func<string> shown = () => File.Exists(Log) ? File.ReadAllLines(Log).Skip(lines).FirstOrDefault(l => l.Contains("Display [")) : null;
        var start = new ProcessStartInfo(CliTests.Exe) { UseShellExecute = false };
        // Both locale variables say Chinese, so an English notice can only come from the saved
        // language.
        start.EnvironmentVariables["LANG"] = start.EnvironmentVariables["LC_ALL"] = "zh_CN.UTF-8";
        using (Process program = Process.Start(start))
            try { Gui.Pump(() => shown() != null, 60000); }
            finally { program.Kill(); program.WaitForExit(); }
        Assert.Contains("Display [en]", shown());
    }

    [Fact]
    public void HelpShowsTheEngineTheContactsAndTheCodesOwnMessageWhereNoBrowserIsHanded()
    {
        // The Help texts are checked under Chinese.
        Locales.Lang = "zh";
        using (var window = Gui.OpenMain())
        {
            string text = null, caption = null;
            Gui.DismissNextModal(DialogResult.OK, f => text = Gui.Field<string>(f, "msgbox_text"));
            Item(window, "action_env_info").PerformClick();
            byte[] version = new byte[64], device = new byte[160];
            Engine.lanvetia_engine_version(version, version.Length);
            Engine.lanvetia_device_name(device, device.Length);
            // The third format argument is passed as 0.0.
            Assert.Equal(Locales.FormatTranslated("env_fmt", Engine.GetString(version), Engine.GetString(device), 0.0), text);
            int codes = 0, links = 0;
            Func<Control, Control[]> all = null;
            // Collects every descendant control, each child after its own descendants.
            all = c => c.Controls.Cast<Control>().SelectMany(x => all(x).Concat(new[] { x })).ToArray();
            Gui.DismissNextModal(DialogResult.OK, f => { codes = all(f).OfType<PictureBox>().Count(p => p.Image != null); links = all(f).OfType<LinkLabel>().Count(); });
            Item(window, "action_contact").PerformClick();
            // The contact dialog must hold two pictures with a loaded image and two link labels.
            Assert.Equal(new[] { 2, 2 }, new[] { codes, links });
            Gui.DismissNextModal(DialogResult.OK, f => caption = f.Text);
            Item(window, "action_check_updates").PerformClick();
            // Checking for updates ends in a message box captioned with the translated error
            // title.
            Assert.Equal(Locales.Translate("msg_error"), caption);
            Gui.DismissNextModal(DialogResult.OK, f => { caption = f.Text; text = Gui.Field<string>(f, "msgbox_text"); });
            Item(window, "action_about").PerformClick();
            Assert.Equal(new[] { Locales.Translate("about_title"), Locales.Translate("about_text") }, new[] { caption, text });
        }
    }
}
