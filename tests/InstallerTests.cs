/*
 * Tests drive Installer1's Install, Commit, Rollback and Uninstall methods and its static helpers,
 * nearly always inside a Try that gives the run its own temporary folder. Try changes process-wide
 * state: the current directory, the LANG, USB_DEVICES_DIR, DRIVER_STORE_DIR and PATH variables,
 * the Trace listeners and Console.Out. That shared state is why test parallelization is turned
 * off, and why each Try has to be disposed before the next one is created. Assertions then check
 * the files left behind, the recorded Trace lines, the console text and how many message boxes
 * appeared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SetupClass;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One try of the installer in a folder of its own, set up as the example host runs it: the
/// working directory, the target folder, the USB devices and the driver store are all in it.
/// Each message box the installer shows is recorded and dismissed with xdotool's Enter.
/// </summary>
sealed class Try : TraceListener
{
    /// <summary>
    /// Four levels up from the build output folder. The constructor puts this folder ahead of the
    /// rest of PATH, so a program there is found by name before any program of the same name
    /// elsewhere on PATH.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each Try gets a fresh folder name.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "setupclass-" + Guid.NewGuid().ToString("N"));
    public readonly List<string> Lines = new List<string>();
    /// <summary>
    /// Holds xdotool window ids, so a box seen by several polls counts once; tests use Single and
    /// Empty on it to count the boxes shown.
    /// </summary>
    public readonly HashSet<string> Boxes = new HashSet<string>();
    public readonly StringWriter Output = new StringWriter();
    readonly TextWriter console = Console.Out;
    readonly Thread dismisser;
    /// <summary>
    /// Volatile so the dismisser thread sees the flag that Dispose sets on another thread.
    /// </summary>
    volatile bool done;

    public Try(string lang = "en_US.UTF-8")
    {
        Directory.CreateDirectory(Path.Combine(Dir, "app"));
        Directory.CreateDirectory(Path.Combine(Dir, "usb"));
        Directory.CreateDirectory(Path.Combine(Dir, "store"));
        // Relative paths now land inside Dir. On Linux, Dir2 ("C:\norteBexMsi\") is a plain
        // relative name containing a colon and backslashes, so it is created here too.
        Environment.CurrentDirectory = Dir;
        Environment.SetEnvironmentVariable("LANG", lang);
        Environment.SetEnvironmentVariable("USB_DEVICES_DIR", Path.Combine(Dir, "usb"));
        Environment.SetEnvironmentVariable("DRIVER_STORE_DIR", Path.Combine(Dir, "store"));
        // Try is built once per test in a single process, so this check keeps the stubs folder
        // from being prepended again each time.
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Stubs))
        {
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }
        // From here on, Trace output from the installer is collected into Lines by Write and
        // WriteLine below.
        Trace.Listeners.Add(this);
        Console.SetOut(Output);
        dismisser = new Thread(Dismiss) { IsBackground = true };
        dismisser.Start();
    }

    public Installer1 Installer()
    {
        var installer = new Installer1 { Context = new InstallContext() };
        // The value is the app folder followed by two slashes, for example ".../app//".
        installer.Context.Parameters["targetdir"] = Path.Combine(Dir, "app") + "//";
        return installer;
    }

    /// <summary>
    /// Fakes a sysfs-style device folder; the stub trims the trailing newlines. With no serial file
    /// it falls back to the folder name, so Device("1-2", "2109", "5631") reads as
    /// "USB\VID_2109&amp;PID_5631\1-2".
    /// </summary>
    public void Device(string name, string vendor, string product)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "usb", name));
        File.WriteAllText(Path.Combine(Dir, "usb", name, "idVendor"), vendor + "\n");
        File.WriteAllText(Path.Combine(Dir, "usb", name, "idProduct"), product + "\n");
    }

    /// <summary>
    /// Writes one driver-store entry as key=value lines, named by its published name. The tests
    /// expect Install to remove the entry whose original is nortebex.inf and keep every other
    /// entry.
    /// </summary>
    public void Driver(string publishedName, string originalName, string version)
    {
        File.WriteAllText(Path.Combine(Dir, "store", publishedName), "original=" + originalName
            + "\nprovider=Norte\nclass=Media\nversion=" + version + "\nsigner=Signer\n");
    }

    /// <summary>
    /// Copying /bin/sleep under a new name gives a 60-second process with that name. The 300 ms
    /// pause lets it start before the test looks it up by name.
    /// </summary>
    public static Process Run(string name, string folder)
    {
        string path = Path.Combine(folder, name);
        File.Copy("/bin/sleep", path);
        var process = Process.Start(path, "60");
        Thread.Sleep(300);
        return process;
    }

    void Dismiss()
    {
        // Polls about every 200 ms for visible windows whose title starts with "Alririo Setup
        // Class". Each one is recorded, then focused and sent Return, and the key send is awaited
        // before the next id is handled.
        while (!done)
        {
            var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^Alririo Setup Class\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            foreach (string id in search.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                lock (Boxes) Boxes.Add(id);
                Process.Start("xdotool", "windowfocus --sync " + id + " key Return").WaitForExit();
            }
            // Stdout is read to the end before waiting, so a full pipe cannot block xdotool's
            // exit.
            search.WaitForExit();
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Write and WriteLine each add a separate entry, so the tests' Contains checks match whole
    /// messages.
    /// </summary>
    public override void Write(string message) { lock (Lines) Lines.Add(message); }
    public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }

    /// <summary>
    /// The dismisser is stopped first so no boxes are added afterwards. The current directory is
    /// moved out of Dir before Dir is deleted.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        done = true;
        dismisser.Join();
        Trace.Listeners.Remove(this);
        Console.SetOut(console);
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(Dir, true);
        base.Dispose(disposing);
    }
}

public class InstallerTests
{
    /// <summary>
    /// Both names end in a backslash. Path.Combine(app, Dir1) is a folder named "AppDriver\" inside
    /// app, while a bare Dir1 is one in the current directory.
    /// </summary>
    const string Dir1 = "AppDriver\\", Dir2 = "C:\\norteBexMsi\\";

    [Fact]
    public void CommitStartsSetupAppFromTheTargetFolder()
    {
        using (var t = new Try())
        {
            string mark = Path.Combine(t.Dir, "mark");
            File.WriteAllText(Path.Combine(t.Dir, "app", "SetupApp.exe"), "#!/bin/sh\ntouch '" + mark + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(t.Dir, "app", "SetupApp.exe")).WaitForExit();

            t.Installer().Commit(new Hashtable());

            // Process start is asynchronous, so the test waits up to 5 s (50 × 100 ms) for the
            // script to touch the mark file.
            for (int i = 0; i < 50 && !File.Exists(mark); i++) Thread.Sleep(100);
            Assert.True(File.Exists(mark));
            Assert.Empty(t.Boxes);
        }
    }

    [Fact]
    public void CommitWithoutSetupAppSaysSoAndDeletesBothWorkingFolders()
    {
        using (var t = new Try())
        {
            Directory.CreateDirectory(Path.Combine(t.Dir, "app", Dir1));
            Directory.CreateDirectory(Dir2);

            t.Installer().Commit(new Hashtable());

            Assert.Contains("Install Failed! " + Path.Combine(t.Dir, "app") + "/SetupApp.exe not exist!", t.Lines);
            Assert.Single(t.Boxes);
            Assert.False(Directory.Exists(Path.Combine(t.Dir, "app", Dir1)));
            Assert.False(Directory.Exists(Dir2));
        }
    }

    [Fact]
    public void RollbackAndUninstallDeleteTheSecondWorkingFolder()
    {
        using (var t = new Try())
        {
            Directory.CreateDirectory(Dir1);
            Directory.CreateDirectory(Dir2);
            t.Installer().Rollback(new Hashtable());
            Assert.False(Directory.Exists(Dir2));
            // Only Dir1 in the current directory exists here, not the one under app, and Rollback
            // is expected to leave it alone.
            Assert.True(Directory.Exists(Dir1));

            Directory.CreateDirectory(Dir2);
            t.Installer().Uninstall(new Hashtable());
            Assert.False(Directory.Exists(Dir2));
        }
    }

    [Fact]
    public void IsTraditionalChineseSystemFollowsTheSystemLocale()
    {
        // 1 is expected for Taiwan, Hong Kong and Macau locales and 2 for the US, UK and
        // Australian ones, even with a modifier such as "@euro". Everything else gives 0,
        // including zh_CN, en_CA, C and an empty LANG.
        var expected = new Dictionary<string, int>
        {
            ["zh_TW.UTF-8"] = 1, ["zh_HK.UTF-8"] = 1, ["zh_MO"] = 1,
            ["en_US.UTF-8"] = 2, ["en_GB.UTF-8"] = 2, ["en_AU@euro"] = 2,
            ["zh_CN.UTF-8"] = 0, ["en_CA.UTF-8"] = 0, ["C.UTF-8"] = 0, [""] = 0,
        };
        // No Try is used here, so LANG stays changed after this test. Every other test sets it
        // again through Try's constructor.
        foreach (var pair in expected)
        {
            Environment.SetEnvironmentVariable("LANG", pair.Key);
            Assert.True(pair.Value == Installer1.IsTraditionalChineseSystem(), "LANG=" + pair.Key);
        }
    }

    [Fact]
    public void KillProcessByNameEndsTheProcess()
    {
        using (var t = new Try())
        {
            var process = Try.Run("killtarget", t.Dir);
            Installer1.KillProcessByName("killtarget");
            // The check runs right after the call with no wait, so the process has to be gone by
            // the time KillProcessByName returns.
            Assert.True(process.HasExited);
        }
    }

    [Fact]
    public void InstallRefusesWhileTheProgramRuns()
    {
        using (var t = new Try())
        {
            var process = Try.Run("Alririo", t.Dir);
            try
            {
                var ex = Assert.Throws<InstallException>(() => t.Installer().Install(new Hashtable()));
                Assert.Equal("Please close PrivMeeting installation!", ex.Message);
                Assert.Contains(ex.Message, t.Lines);
                Assert.Single(t.Boxes);
            }
            finally
            {
                // Runs even when an assertion fails, so the 60-second sleep does not outlive the
                // test.
                process.Kill();
            }
        }
    }

    [Fact]
    public void InstallGoesOnWithEitherHeadset()
    {
        // Each product id gets its own Try, and vendor 2109 with either id must be accepted. The
        // 1-1 device is a second, unrelated entry that has to be skipped.
        foreach (string product in new[] { "5631", "3631" })
        {
            using (var t = new Try())
            {
                t.Device("1-1", "1d6b", "0002");
                t.Device("1-2", "2109", product);
                t.Installer().Install(new Hashtable());
                Assert.Empty(t.Boxes);
            }
        }
    }

    [Fact]
    public void InstallWithoutHeadsetAsksOnceThenFails()
    {
        using (var t = new Try())
        {
            // Product 2812 is not accepted: one prompt box is expected, then the InstallException.
            t.Device("1-2", "2109", "2812");
            var ex = Assert.Throws<InstallException>(() => t.Installer().Install(new Hashtable()));
            Assert.Equal("Install failed, no headphone inserted!", ex.Message);
            Assert.Contains("Please insert headphone before install!", t.Lines);
            Assert.Single(t.Boxes);
        }
    }

    [Fact]
    public void InstallDeletesTheOldDriverPackageAndLeavesTheOthers()
    {
        using (var t = new Try())
        {
            t.Device("1-2", "2109", "5631");
            // The store holds one entry that must survive and, in the next line, the nortebex.inf
            // entry that must go.
            t.Driver("oem3.inf", "other.inf", "01/02/2020 5.0.0.1");
            t.Driver("oem12.inf", "nortebex.inf", "06/21/2025 1.2.3.4");

            t.Installer().Install(new Hashtable());

            Assert.False(File.Exists(Path.Combine(t.Dir, "store", "oem12.inf")));
            Assert.True(File.Exists(Path.Combine(t.Dir, "store", "oem3.inf")));
        }
    }

    [Fact]
    public void InstallWithoutTheOldDriverDeletesNothing()
    {
        using (var t = new Try())
        {
            t.Device("1-2", "2109", "5631");
            t.Driver("oem3.inf", "other.inf", "01/02/2020 5.0.0.1");

            t.Installer().Install(new Hashtable());

            Assert.True(File.Exists(Path.Combine(t.Dir, "store", "oem3.inf")));
            // With no matching entry nothing is deleted, and the console is expected to show this
            // text.
            Assert.Contains("Keyword not found.", t.Output.ToString());
        }
    }

    [Fact]
    public void InstallOnChineseSystemPrintsTheOldDriverVersion()
    {
        // zh_CN maps to 0 in IsTraditionalChineseSystem, and in that case the old driver's version
        // is expected on a line of its own in the console text.
        using (var t = new Try("zh_CN.UTF-8"))
        {
            t.Device("1-2", "2109", "5631");
            t.Driver("oem12.inf", "nortebex.inf", "06/21/2025 1.2.3.4");

            t.Installer().Install(new Hashtable());

            Assert.Contains(Environment.NewLine + "06/21/2025 1.2.3.4" + Environment.NewLine, t.Output.ToString());
            Assert.False(File.Exists(Path.Combine(t.Dir, "store", "oem12.inf")));
        }
    }
}
