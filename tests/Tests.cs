// Starts DistoUpdate as it starts itself, with the stand-in port (stubs/SerialPort.cs) playing the
// device, and drives it through its own menu. NUnit 2.6 runs the tests in the order of their names:
// CheckAndDisconnect comes before any connection.
using Microsoft.Win32;
using NUnit.Framework;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace DistoUpdate.Tests
{
  /// <summary>
  /// Every test shares one running program, form f and the work directory, so each test's device
  /// image and dump file come from Device; NUnit's name order runs CheckAndDisconnect while the
  /// port is still unused.
  /// </summary>
  [TestFixture]
  public class DistoUpdateTests
  {
    static string dir = Path.GetDirectoryName(typeof(DistoUpdateTests).Assembly.Location);
    /// <summary>
    /// A fresh random temp directory per run; it becomes the current directory, where the test
    /// expects DistoXDump.bin to appear.
    /// </summary>
    static string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    static string image = Path.Combine(work, "device.bin");
    static string dump = Path.Combine(work, "DistoXDump.bin");
    static Form f;

    [TestFixtureSetUp]
    public void Start()
    {
     Directory.CreateDirectory(work);
     Environment.CurrentDirectory = work;
     Registry.CurrentUser.CreateSubKey("PocketTopo").SetValue("Port", image);
     var exe = Assembly.LoadFrom(Path.Combine(dir, "DistoUpdate.exe"));
     // Runs the program's entry point on a background STA thread, because WinForms needs STA and
     // the message loop blocks; being a background thread, it doesn't keep the test process alive.
     var t = new Thread(() => exe.EntryPoint.Invoke(null, null));
     t.SetApartmentState(ApartmentState.STA);
     t.IsBackground = true;
     t.Start();
     for(int i=0; i<100 && (Application.OpenForms.Count == 0 || !Application.OpenForms[0].IsHandleCreated); i++)
      Thread.Sleep(100);
     f = Application.OpenForms[0];
    }

    [TestFixtureTearDown]
    public void Stop()
    {
     f.Invoke(new Action(f.Close));
    }

    static string Log()
    {
     // The log is the text of the form's first control, read on the form's thread.
     return (string)f.Invoke(new Func<string>(() => f.Controls[0].Text));
    }

    // Clicks a menu item and returns what the log gains until it holds the given text.
    static string Click(string item, string until)
    {
     // Only text added after this length is returned, so earlier log lines don't count.
     int n = Log().Length;
     f.Invoke(new Action(() => f.Menu.MenuItems.Cast<MenuItem>().First(m => m.Text == item).PerformClick()));
     string s = "";
     // Polls for up to 300 × 100 ms = 30 s; with an empty until, Contains("") is true at once, so
     // only text written during the click itself is seen.
     for(int i=0; i<300 && !(s = Log().Substring(n)).Contains(until); i++) Thread.Sleep(100);
     return s;
    }

    // Lets go of the port, so that the next connection reads the device image anew.
    static void Device(byte[] img)
    {
     Click("Disconnect", "");
     File.Delete(image);
     File.Delete(dump);
     // With null, no image file exists, so opening the port fails.
     if(img != null) File.WriteAllBytes(image, img);
    }

    static byte[] RandomImage(int n)
    {
     var img = new byte[n];
     new Random().NextBytes(img);
     return img;
    }

    [Test]
    public void StartShowsTitleAndMenu()
    {
     Assert.AreEqual("DistoUpdate V2.3", f.Text);
     CollectionAssert.AreEqual(new[] { "Dump", "Update", "Check", "Disconnect" },
      f.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
    }

    [Test]
    public void CheckAndDisconnect()
    {
     Assert.AreEqual("port null\r\n", Click("Check", "port"));
     Device(RandomImage(65536));
     StringAssert.Contains("Dump complete", Click("Dump", "written"));
     Assert.AreEqual("port connected\r\n", Click("Check", "port"));
     Assert.AreEqual("Disconnected\r\n", Click("Disconnect", ""));
     Assert.AreEqual("port closed\r\n", Click("Check", "port"));
     string s = Click("Dump", "written");
     StringAssert.StartsWith("Connected\r\n", s);
     StringAssert.Contains("Dump complete", s);
    }

    [Test]
    public void Dump()
    {
     var img = RandomImage(65536);
     Device(img);
     Assert.AreEqual("Connected\r\n" + new string('.', 64) + "\r\nDump complete\r\nDistoXDump.bin written\r\n",
      Click("Dump", "written"));
     CollectionAssert.AreEqual(img, File.ReadAllBytes(dump));
    }

    [Test]
    public void DumpFailsWhenDeviceStopsAnswering()
    {
     // A 4096-byte image answers only the first blocks; a full dump shows 64 dots for 65536 bytes,
     // one per 1024, so four dots appear here before the device falls silent.
     Device(RandomImage(4096));
     Assert.AreEqual("Connected\r\n....rrtransfer failed\r\n", Click("Dump", "failed"));
     Assert.IsFalse(File.Exists(dump));
    }

    [Test]
    public void NoDevice()
    {
     Device(null);
     Assert.AreEqual("Connection failed\r\n", Click("Dump", "failed"));
    }

    [Test]
    public void Update()
    {
     // Starts from an all-0xFF image; only bytes from 0x800 on are expected to take the firmware,
     // and the first 2048 stay 0xFF.
     var img = Enumerable.Repeat((byte)0xFF, 65536).ToArray();
     Device(img);
     StringAssert.EndsWith("\r\nUpdate complete\r\n", Click("Update", "complete"));
     var fw = File.ReadAllBytes(Path.Combine(dir, "../../Firmware.bin"));
     Array.Copy(fw, 0x800, img, 0x800, fw.Length-0x800);
     CollectionAssert.AreEqual(img.Take(fw.Length), File.ReadAllBytes(image).Take(fw.Length));
    }
  }
}
