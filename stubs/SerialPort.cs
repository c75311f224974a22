// Stand-in for the serial port and for the device on its far end, compiled in where the real port
// can't run (Mono). The port name is the path of a file holding the device's memory image: read
// requests are answered from it, write requests are stored in it, and a block past its end gets no
// answer. Replies arrive through DataReceived on a worker thread, as from a real port.
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace DistoUpdate
{
  class SerialPort
  {
    string name;
    byte[] img;
    List<byte> req = new List<byte>();
    Queue<byte> rx = new Queue<byte>();
    AutoResetEvent signal = new AutoResetEvent(false);
    internal int ReceivedBytesThreshold = 1;
    internal bool IsOpen;
    internal event SerialDataReceivedEventHandler DataReceived;

    internal SerialPort(string portName)
    {
     name = portName;
    }

    internal bool DsrHolding { get { return IsOpen; } }

    internal int BytesToRead { get { lock(rx) return rx.Count; } }

    internal int ReadByte()
    {
     lock(rx) return rx.Dequeue();
    }

    internal void Open()
    {
     img = File.ReadAllBytes(name);
     IsOpen = true;
     var t = new Thread(Raise);
     t.IsBackground = true;
     t.Start();
    }

    internal void Close()
    {
     IsOpen = false;
     signal.Set();
    }

    // Raises DataReceived one call at a time, whenever enough bytes have arrived.
    void Raise()
    {
     while(signal.WaitOne() && IsOpen)
     {
      if(BytesToRead >= ReceivedBytesThreshold && DataReceived != null) DataReceived(this, null);
     }
    }

    internal void Write(byte[] buf, int ofs, int cnt)
    {
     lock(rx)
     {
      for(int idx=0; idx<cnt; idx++) req.Add(buf[ofs+idx]);
      // A request is ':' a1 a2 (read) or ';' a1 a2 and 256 data bytes (write).
      while(req.Count >= 3 && (req[0] != ';' || req.Count >= 3+256))
      {
       byte type = req[0];
       int a = req[1] << 8 | req[2] << 16;
       if(a+256 <= img.Length && (type == ':' || type == ';'))
       {
        if(type == ';')
        {
         req.CopyTo(3, img, a, 256);
         File.WriteAllBytes(name, img);
        }
        int s = 0;
        for(int idx=0; idx<256; idx++) s += img[a+idx];
        foreach(int v in new int[] { type, req[1], req[2], s & 255, (s >> 8) & 255, 0, 0, 0 })
         rx.Enqueue((byte)v);
        if(type == ':')
         for(int idx=0; idx<256; idx++) rx.Enqueue(img[a+idx]);
        signal.Set();
       }
       req.RemoveRange(0, type == ';' ? 3+256 : 3);
      }
     }
    }
  }
}
