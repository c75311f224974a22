/*
 * Reads or writes a device's 64 KB memory over a serial port in 256-byte blocks, driven from a
 * Windows Forms menu. Dump requests every block and saves the image to a file; Update sends an
 * embedded firmware image starting at 0x800. The request step sends one block, the serial receive
 * handler parses each reply and starts the next block, and a one-second timer resends stalled
 * blocks or gives up. Transfer state is held in static fields that the timer, the receive thread
 * and the UI thread all touch.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Resources;
using System.Windows.Forms;

namespace DistoUpdate
{
  /// <summary>
  /// Creates one ResourceManager for the assembly's embedded resources on first use; Culture stays
  /// null until set, so lookups use the current UI culture.
  /// </summary>
  [DebuggerNonUserCode()]
  class Resource1
  {
    private static ResourceManager resourceMan;
    private static System.Globalization.CultureInfo resourceCulture;

    internal Resource1()
    {
    }

    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
    {
      get
      {
        if (object.ReferenceEquals(resourceMan, null))
        {
          ResourceManager temp = new ResourceManager("DistoUpdate.Resource1", typeof(Resource1).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }

    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static System.Globalization.CultureInfo Culture
    {
      get
      {
        return resourceCulture;
      }
      set
      {
        resourceCulture = value;
      }
    }

    /// <summary>
    /// The write path copies this array into mem at offset 0, so it is treated as a memory image
    /// whose bytes before 0x800 are not sent.
    /// </summary>
    internal static byte[] Firmware
    {
      get
      {
        object obj = ResourceManager.GetObject("Firmware", resourceCulture);
        return ((byte[])(obj));
      }
    }
  }

  class DistoUpdate
  {
    const int memSize = 65536;
    static Form f = new Form();
    static TextBox log;
    static Timer timer;
    static string portName;
    static SerialPort port;
    /// <summary>
    /// address is the start of the current block, blocks the count still to do, timeout the ticks
    /// left before giving up, checksum the byte sum of the last block written.
    /// </summary>
    static int address;
    static int blocks;
    static int timeout = 0;
    static int checksum;
    static byte[] mem = new byte[memSize];
    /// <summary>
    /// Parser state for the incoming reply frame: actIdx counts bytes within it, the others hold
    /// its header fields.
    /// </summary>
    static int actIdx = 0;
    static int actAddr;
    static int actSum;
    static int actType;
    static bool write = false;
    // Guards address, blocks, timeout and checksum, which the timer and the receive thread share.
    static object sync = new object();

    /// <summary>
    /// Appends and moves the caret to the end so the box scrolls; only safe on the UI thread.
    /// </summary>
    static void Log(String msg)
    {
     log.Text += msg;
     log.Select(log.TextLength, 0);
     log.ScrollToCaret();
    }

    static void LogLn(String msg)
    {
     Log(msg+"\r\n");
    }
 
    /// <summary>
    /// Always writes the whole 64 KB buffer, including blocks never received; any I/O error is only
    /// logged.
    /// </summary>
    static void WriteFile()
    {
     try
     {
      using(FileStream str = File.Open("DistoXDump.bin", FileMode.Create))
      {
       using(var w = new BinaryWriter(str))
       { 
        w.Write(mem, 0, memSize);
        w.Close();
        LogLn("DistoXDump.bin written");
       }
      }
     }
     catch
     {
      LogLn("DistoXDump.bin not written");
     }
    }

    /// <summary>
    /// Needs the DSR line asserted as well as an open port; an exception from reading DSR counts as
    /// not connected.
    /// </summary>
    internal static bool IsConnected()
    {
     try
     {
      return port != null && port.IsOpen && port.DsrHolding;
     }
     catch
     {
      return false;
     }
    }

    /// <summary>
    /// The low address byte is omitted because address is always a multiple of 256; for example
    /// 0x1A00 is sent as ':' 0x1A 0x00. Nothing is sent when not connected.
    /// </summary>
    static void Transfer()
    {
     if(IsConnected())
     {
      if(write)
      {
       var data = new byte[256+3];
       data[0] = (byte)';';
       data[1] = (byte)(address >> 8);
       data[2] = (byte)(address >> 16);
       int s = 0;
       for(int idx=0; idx<256; idx++)
       {
        byte v = mem[idx+address];
        data[idx+3] = v;
        s += v;
       } 
       port.Write(data, 0, 256+3);
       // At most 256 × 255 = 65280, so it fits the 16-bit sum the device echoes back.
       checksum = s;
      }
      else
      {
       var data = new byte[3];
       data[0] = (byte)':';
       data[1] = (byte)(address >> 8);
       data[2] = (byte)(address >> 16);
       port.Write(data, 0, 3);
      }
     }
    }

    static private EventHandler serHandler = new EventHandler(SerialEvent);

    /// <summary>
    /// Reply frame: byte 0 type, 1–2 address, 3–4 a little-endian sum, 5–7 ignored, and for ':'
    /// replies 256 data bytes from byte 8.
    /// </summary>
    static void SerialIn(object o, SerialDataReceivedEventArgs arg)
    {
     var p = (SerialPort)o;
     try
     {
      while(p.BytesToRead > 0)
      {
       int val = p.ReadByte();
       switch(actIdx)
       {
        case 0: actType = val; break;
        case 1: actAddr = val << 8; break;
        case 2: actAddr += val << 16; break;
        case 3: actSum = val; break;
        case 4: actSum += val << 8; break;
        default: 
         if(actType == ':' && actAddr == address && actIdx >= 8 && actIdx < 8+256)
         {
          mem[actAddr+actIdx-8] = (byte)val;
         }
         break;
       }
       actIdx++;
       // Frames of other types end after 8 bytes and read replies after 264; resetting actIdx
       // starts the next frame.
       if(actIdx == 8 && actType != ':' || actIdx == 8+256)
       {
        actIdx = 0;
        bool done = false;
        lock(sync)
        // A block counts as done only if a transfer is running and the echoed address matches. For
        // a write, the device's 16-bit sum must also equal the sum sent, otherwise the timer resends.
        if(blocks > 0 && actAddr == address && (actType == ':' || (actType == ';' && actSum == checksum)))
        {
         address += 256;
         blocks--;
         if(blocks > 0)
         {
          Transfer();
          timeout = 12;
         }
         done = true;
        }
        // Marshals to the UI thread because DataReceived fires on a worker thread and the log
        // TextBox may only be touched from the UI thread; outside the lock, which the UI thread
        // may be waiting for.
        if(done) f.Invoke(serHandler);
       }
      }
     }
     catch
     {}
    }

    static void CheckPort(object o, EventArgs a)
    {
     if(port == null) LogLn("port null"); else
     if(!port.IsOpen) LogLn("port closed"); else
     try
     {
      if(port.DsrHolding) LogLn("port connected"); 
      else LogLn("port blocked");
     }
     catch
     {
      LogLn("port crashed");
     }
    }

    /// <summary>
    /// Each block sets timeout to 12, so with one-second ticks it resends at 8 and 4 and fails at 0
    /// if no acknowledgement arrives.
    /// </summary>
    static void TimerEvent(object o, EventArgs a)
    {
     lock(sync)
     if(blocks > 0)
     {
      timeout--;
      if(timeout == 0)
      {
       blocks = 0;
       LogLn("transfer failed");
      }
      else
      if((timeout & 3) == 0)
      {
       Log("r");
       if(write)
       {
        // Rewinds writes to the previous 1024-byte boundary and counts those blocks again; for
        // example address 0xD00 becomes 0xC00 with blocks one higher.
        while((address & 1023) != 0)
        {
         address -= 256;
         blocks++;
        }
       }
       Transfer();
      }
     }
    }

    /// <summary>
    /// Runs on the UI thread after each accepted block; the dot appears every four blocks.
    /// </summary>
    static void SerialEvent(object o, EventArgs a)
    {
     if((address & 1023) == 0) Log(".");
     if(blocks == 0)
     {
      LogLn("");
      if(write) LogLn("Update complete");
      else
      {
       LogLn("Dump complete");
       WriteFile();
      }
     }
    }

    internal static void StartRead(object o, EventArgs a)
    {
     OpenPort(null, null);
     if(blocks == 0 && IsConnected())
     {
      address = 0;
      // 65536 >> 8 gives 256 blocks.
      blocks = memSize >> 8;
      write = false;
      Transfer();
      timeout = 12;
     }
    }

    internal static void StartWrite(object o, EventArgs a)
    {
     OpenPort(null, null);
     if(blocks == 0 && IsConnected())
     {
      int s = Resource1.Firmware.Length;
      Array.Copy(Resource1.Firmware, mem, s);
      address = 0x800;
      // Rounds up to whole blocks; a 0x1234-byte image gives (0xA34 + 255) >> 8 = 11 blocks.
      blocks = (s-0x800+255) >> 8;
      write = true;
      Transfer();
      timeout = 12;
     }
    }

    static void OpenPort(object o, EventArgs a)
    {
     try
     {
      if(port == null || !port.IsOpen)
      {
       port = new SerialPort(portName);
       // Eight bytes is the shortest frame, so DataReceived does not fire before a full header can
       // arrive.
       port.ReceivedBytesThreshold = 8;
       port.DataReceived += SerialIn;
       port.Open();
       LogLn("Connected");
       // Resets the parser so a new connection starts at a frame boundary.
       actIdx = 0;
      }
     }
     catch
     {
      LogLn("Connection failed");
     }
    }

    static void ClosePort(object o, EventArgs a)
    {
     if(port != null && port.IsOpen)
     {
      try
      {
       port.Close();
       LogLn("Disconnected");
      }
      catch
      {}
     }
    }

    static private EventHandler timerHandler = new EventHandler(TimerEvent);

    static void Main()
    {
     f.Text = "DistoUpdate V2.3";
     // The port name comes from a current-user registry value; if the key is missing the name is
     // empty and opening the port fails.
     RegistryKey reg = Registry.CurrentUser.OpenSubKey("PocketTopo", false);
     portName = reg != null ? (string)reg.GetValue("Port", "") : "";
     
     f.MinimizeBox = false;

     {
      MainMenu menu = new MainMenu();
      MenuItem dump = new MenuItem();
      dump.Text = "Dump";
      dump.Click += StartRead;
      menu.MenuItems.Add(dump);
      MenuItem update = new MenuItem();
      update.Text = "Update";
      update.Click += StartWrite;
      menu.MenuItems.Add(update);
      MenuItem check = new MenuItem();
      check.Text = "Check";
      check.Click += CheckPort;
      menu.MenuItems.Add(check);
      MenuItem disconnect = new MenuItem();
      disconnect.Text = "Disconnect";
      disconnect.Click += ClosePort;
      menu.MenuItems.Add(disconnect);
      f.Menu = menu;
     }
     
     {
      log = new TextBox();
      log.Location = new System.Drawing.Point(0, 0);
      // Sized once to the form's client area at startup.
      log.Size = new System.Drawing.Size(f.ClientSize.Width, f.ClientSize.Height);
      log.Multiline = true;
      log.ReadOnly = true;
      log.WordWrap = true;
      log.HideSelection = true;
      f.Controls.Add(log);
     }

     {
      timer = new Timer();
      // One-second ticks set the timeout unit used by TimerEvent.
      timer.Interval = 1000;
      timer.Tick += timerHandler;
      timer.Enabled = true;
     }

     Application.Run(f);
    }
  }
}
