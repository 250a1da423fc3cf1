using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

// Starts stubs/central on a scratch folder of packages and puts stubs/ first on PATH, as the README's start does.
public sealed class CentralFixture : IDisposable
{
    /// <summary>
    /// Climbs from the test output folder one level per step, up to eight steps, and stays on the
    /// first folder that has a stubs/central file.
    /// </summary>
    public static readonly string Repo = Enumerable.Repeat(0, 8).Aggregate(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory), (d, _) => File.Exists(Path.Combine(d.FullName, "stubs", "central")) ? d : d.Parent).FullName;
    public readonly string Packages = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "central-" + Guid.NewGuid().ToString("N"))).FullName, PathWithoutStubs = Environment.GetEnvironmentVariable("PATH"), PathWithStubs = Path.Combine(Repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
    private readonly Process central;
    public CentralFixture()
    {
        // The change is process-wide, so external commands the installer starts resolve stubs/
        // first.
        Environment.SetEnvironmentVariable("PATH", PathWithStubs);
        // Paths are quoted because they may contain spaces, and the package folder is the stub's
        // first argument.
        central = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "stubs", "central") + "\" \"" + Packages + "\"") { UseShellExecute = false });
        // Polls port 443 every 500 ms. After 360 failed tries, about three minutes, or once the
        // stub has exited, the SocketException escapes and the fixture fails.
        for (var tries = 0; ; tries++) { try { using (new TcpClient("127.0.0.1", 443)) break; } catch (SocketException) when (tries < 360 && !central.HasExited) { Thread.Sleep(500); } }
    }
    public void Dispose() { central.Kill(); central.WaitForExit(); Directory.Delete(Packages, true); }
}

public sealed class InstallerTests : IClassFixture<CentralFixture>, IDisposable
{
    /// <summary>
    /// On Linux, where chattr runs, these backslash paths are not rooted, so they resolve under the
    /// current directory, which the constructor sets to the scratch folder.
    /// </summary>
    private const string Exe = "EVVONEX Portal do Cliente.exe", App = @"C:\EVVONEX Software\EVVONEX Portal do Cliente\App", Beside = @"C:\EVVONEX Software\EVVONEX Portal do Cliente\Banco", Link = "EVVONEX Portal do Cliente.lnk";
    /// <summary>
    /// Passing true makes a missing nested type throw when the class is first used, instead of
    /// yielding null.
    /// </summary>
    private static readonly Type Installer = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe")).GetType("Program+Installer", true);
    private readonly CentralFixture central; private readonly string previous = Environment.CurrentDirectory, scratch; private readonly object installer;

    public InstallerTests(CentralFixture central)
    {
        this.central = central; scratch = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"))).FullName; Environment.CurrentDirectory = scratch;
        // Pointing the installer's private temp field at scratch keeps its working files inside
        // the folder that Dispose deletes.
        installer = Activator.CreateInstance(Installer); Installer.GetField("temp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(installer, scratch);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; ServicePointManager.Expect100Continue = false;
        // Seeds a previous install (antigo.dll) and a sibling Banco folder. Afterwards the tests
        // expect antigo.dll to be gone or kept, and banco.db never to be touched.
        Directory.CreateDirectory(App); File.WriteAllText(Path.Combine(App, "antigo.dll"), "antigo"); Directory.CreateDirectory(Beside); File.WriteAllText(Path.Combine(Beside, "banco.db"), "banco");
    }
    /// <summary>
    /// Flags are cleared recursively first, because a file marked +i would make the delete fail.
    /// </summary>
    public void Dispose() { Environment.CurrentDirectory = previous; Chattr("-R -i", scratch); Directory.Delete(scratch, true); }
    // chattr +i makes a file that even root can't delete, as a locked or read-only file on Windows.
    private static void Chattr(string flags, string path) { using (var p = Process.Start(new ProcessStartInfo("chattr", flags + " \"" + path + "\"") { UseShellExecute = false })) p.WaitForExit(); }

    /// <summary>
    /// Reads a private static string[] from the outer Program type, not from Installer.
    /// </summary>
    private static string[] Urls(string name) => (string[])Installer.DeclaringType.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    private object Call(string method, params object[] args)
    {
        // The flags cover both instance and static methods. For a static method the installer
        // argument is ignored. The inner exception is rethrown with its own stack, so assertions
        // see the installer's messages.
        try { return Installer.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(installer, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }
    // A package as the Central publishes it: one folder holding the program (when exe is given) and 1,000,000 bytes of data, no subfolder.
    private string Package(string zip, string exe)
    {
        var folder = Directory.CreateDirectory(Path.Combine(scratch, "pacote", "Programa")).FullName; var data = new byte[1000000]; new Random(7).NextBytes(data); File.WriteAllBytes(Path.Combine(folder, "data.bin"), data);
        if (exe != null) File.WriteAllText(Path.Combine(folder, exe), "programa");
        // includeBaseDirectory puts every entry under Programa/. Because the data is stored
        // uncompressed, the zip is larger than 1,000,000 bytes.
        File.Delete(zip); ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.NoCompression, true); Directory.Delete(Path.GetDirectoryName(folder), true); return zip;
    }

    [Fact]
    public void InstallsTheCentralsPackageOverThePreviousApp()
    {
        Package(Path.Combine(central.Packages, "portal-installer.zip"), Exe); var zip = Path.Combine(scratch, "portal.zip"); var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Link); File.Delete(link);
        var hash = (string)Call("Download", Urls("PortalUrls"), zip, "Portal"); Call("Validate", zip, hash); Call("Install", zip, Exe, App, Link);
        // App must hold only the new package, with antigo.dll removed, while the sibling Banco
        // stays as it was.
        Assert.True(File.Exists(Path.Combine(App, Exe))); Assert.False(File.Exists(Path.Combine(App, "antigo.dll"))); Assert.True(File.Exists(Path.Combine(Beside, "banco.db")));
        Assert.False(Directory.Exists(App + ".new")); Assert.False(Directory.Exists(App + ".previous"));
        Assert.Contains("TargetPath=" + Path.Combine(App, Exe), File.ReadAllLines(link));
    }

    [Fact]
    public void DownloadAndValidateRefuseMissingShortOrAlteredPackages()
    {
        var zip = Path.Combine(scratch, "ordem.zip");
        // No ordem package is published, so the stub answers 404 and Download must fail with the
        // package's display name in the message.
        Assert.StartsWith("A Central não disponibilizou o pacote de Ordem de Serviço", Assert.ThrowsAny<Exception>(() => Call("Download", Urls("OrderUrls"), zip, "Ordem de Serviço")).Message);
        // The hash matches these 999,999 bytes, so only their length can cause the rejection.
        File.WriteAllBytes(zip, new byte[999999]); string hash; using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
        Assert.Equal("Pacote vazio ou incompleto.", Assert.ThrowsAny<Exception>(() => Call("Validate", zip, hash)).Message);
        // With 1,000,000 bytes the length is no longer the complaint, but the old hash no longer
        // matches.
        File.WriteAllBytes(zip, new byte[1000000]);
        Assert.Equal("O pacote não passou na verificação de segurança.", Assert.ThrowsAny<Exception>(() => Call("Validate", zip, hash)).Message);
    }

    [Fact]
    public void FailedInstallsKeepThePreviousApp()
    {
        var zip = Package(Path.Combine(scratch, "sem-programa.zip"), null);
        Assert.Equal("Executável oficial não encontrado: " + Exe, Assert.ThrowsAny<Exception>(() => Call("Install", zip, Exe, App, Link)).Message);
        Assert.Equal(new[] { "antigo.dll" }, Directory.GetFiles(App).Select(Path.GetFileName));
        // Removing stubs/ from PATH makes an external step of Install fail after the package
        // itself has been accepted.
        Package(zip, Exe); Environment.SetEnvironmentVariable("PATH", central.PathWithoutStubs);
        // PATH is restored in finally so later tests still find the stubs.
        try { Assert.ThrowsAny<Exception>(() => Call("Install", zip, Exe, App, Link)); } finally { Environment.SetEnvironmentVariable("PATH", central.PathWithStubs); }
        Assert.Equal(new[] { "antigo.dll" }, Directory.GetFiles(App).Select(Path.GetFileName)); Assert.False(Directory.Exists(App + ".previous"));
        // A stale App.previous that can't be deleted stops the install before App is touched.
        Directory.CreateDirectory(App + ".previous"); File.WriteAllText(Path.Combine(App + ".previous", "preso.dll"), "preso"); Chattr("+i", Path.Combine(App + ".previous", "preso.dll"));
        // App.previous can't be cleared, so Install must throw while antigo.dll is still the only
        // file in App.
        Assert.ThrowsAny<Exception>(() => Call("Install", zip, Exe, App, Link)); Assert.Equal(new[] { "antigo.dll" }, Directory.GetFiles(App).Select(Path.GetFileName));
        // Once the new App is in place, a file of the old one that can't be deleted leaves App.previous behind and keeps the new App.
        Chattr("-R -i", scratch); Directory.Delete(App + ".previous", true); Chattr("+i", Path.Combine(App, "antigo.dll"));
        // The +i flag stays on antigo.dll in the folder Install leaves behind, and the recursive
        // chattr in Dispose clears it.
        Call("Install", zip, Exe, App, Link); Assert.True(File.Exists(Path.Combine(App, Exe)));
    }
}
