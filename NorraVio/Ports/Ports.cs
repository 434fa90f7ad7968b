/*
 * Shares one WebSocket port per browser through a named 32-byte memory map guarded by a named
 * mutex. ChromeHost and FirefoxHost supply the name prefix, the default port and a host version as
 * static properties. NamedSharePort<T> reads these properties by reflection, so any T must expose
 * all three names. Any process that opens the same names sees the port last written.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace NorraVio.Ports
{
  internal struct ChromeHost
  {
    public static string NamePrefix => "ELTAREN_CHROME";
    public static int DefaultPort => 9633;

    private static int _hostVersion = -1;

    public static int HostVersion
    {
      get
      {
        if (_hostVersion <= 0)
        {
          _hostVersion = Int32.Parse(GetHostVersion().Split('.')[0]);
        }

        return _hostVersion;
      }
    }

    private static string GetHostVersion()
    {
      string hostVersion = "0.0.0.0";
      // The first extension key wins. When that key is absent, the thrown exception moves the
      // lookup to the second key, and if neither key exists the fallback value stays.
      try
      {
        var registryKey =
          Registry.CurrentUser.OpenSubKey(
            @"Software\Google\Chrome\Extensions\nbacobmbjgnmmdangdadkbjiabhamnco");
        if (registryKey != null)
        {
          hostVersion = registryKey.GetValue("version") as string;
        }
        else
        {
          throw new Exception("No new version");
        }

      }
      catch (Exception)
      {
        var key = Registry.CurrentUser.OpenSubKey(
          @"Software\Google\Chrome\Extensions\dcpbjfdnadeepmhmbbdifjnfhgaaiini");
        if (key != null)
        {
          hostVersion = key.GetValue("version") as string;
        }
      }
      return hostVersion;
    }
  }

  class NamedSharePort<T> : IDisposable
  {
    /// <summary>
    /// These high 16 bits mark a slot that holds a port written by WritePort; the port itself sits
    /// in the low 16 bits.
    /// </summary>
    const int MASK = 0x5A5A0000;
    const int CAPACITY = 32;
    const int INVALID_PORT = -1;

    private MemoryMappedFile _mmf;
    private Mutex _mutex;
    private int _port;

    private string _namePrefix;
    private int _hostVersion;
    private int _defaultPort;

    /// <summary>
    /// This is a static field of a generic class, so there is one instance per T, and Chrome and
    /// Firefox use separate maps and mutexes.
    /// </summary>
    private static NamedSharePort<T> _instance;
    private static object singleLock = new object();

    public static NamedSharePort<T> Instance
    {
      get
      {
        if (_instance == null)
        {
          lock (singleLock)
          {
            if (_instance == null)
            {
              _instance = new NamedSharePort<T>();
            }
          }
        }
        return _instance;
      }
    }

    private NamedSharePort()
    {
      _namePrefix = (string)typeof(T).GetProperty("NamePrefix").GetValue(null);
      _hostVersion = (int)typeof(T).GetProperty("HostVersion").GetValue(null);
      _defaultPort = (int)typeof(T).GetProperty("DefaultPort").GetValue(null);
      var mapFileName = _namePrefix + "_PORT";
      var mutexName = mapFileName + "_MUTEX";

      // Mono keeps a named map inside its own process: on Unix the map is a file of /dev/shm, shared by name.
      _mmf = Environment.OSVersion.Platform == PlatformID.Unix
        ? MemoryMappedFile.CreateFromFile(System.IO.Path.Combine("/dev/shm", mapFileName), System.IO.FileMode.OpenOrCreate, null, CAPACITY)
        : MemoryMappedFile.CreateOrOpen(mapFileName, CAPACITY);

      // Opens the mutex if another process created it, and otherwise creates it unowned, so it is
      // only held inside ReadPort and WritePort.
      if (!Mutex.TryOpenExisting(mutexName, out _mutex))
      {
        bool createdNew;
        _mutex = new Mutex(false, mutexName, out createdNew);
      }
      _port = _defaultPort;
    }

    public int ReadPort()
    {
      _mutex.WaitOne();

      try
      {
        using (var stream = _mmf.CreateViewStream(0, CAPACITY))
        {
          var br = new System.IO.BinaryReader(stream);
          var value = br.ReadInt32();

          // For example, a stored 0x5A5A25A1 passes the test and gives port 0x25A1, which is 9633.
          // A value without the marker leaves _port as it was, which is the default port at first.
          if ((value & MASK) == MASK)
          {
            _port = value & 0x0000FFFF;
          }
        }
      }
      finally
      {
        _mutex.ReleaseMutex();
      }

      _port = _port == INVALID_PORT ? _defaultPort : _port;
      return _port;
    }

    public void WritePort(int port)
    {
      _port = port;
      _mutex.WaitOne();
      try
      {
        using (var viewStream = _mmf.CreateViewStream())
        {
          var binWriter = new System.IO.BinaryWriter(viewStream);
          // Any port up to 0xFFFF leaves the marker bits intact. The write starts at offset 0,
          // which is where ReadPort looks.
          binWriter.Write(_port | MASK);
        }
      }
      finally
      {
        _mutex.ReleaseMutex();
      }
    }

    public static int Port
    {
      get { return Instance.ReadPort(); }
      set { Instance.WritePort(value); }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private bool _isDisposed = false;

    /// <summary>
    /// Only the explicit Dispose call releases the mutex and the map; the finalizer path just marks
    /// the object as disposed.
    /// </summary>
    private void Dispose(bool disposing)
    {

      if (!_isDisposed)
      {
        if (disposing)
        {
          _mutex.Dispose();
          _mmf.Dispose();
        }
        _isDisposed = true;
      }
    }

    ~NamedSharePort()
    {
      Dispose(false);
    }
  }

  struct FirefoxHost
  {
    public static string NamePrefix => "ELTAREN_FIREFOX";

    public static int DefaultPort => 9634;

    private static int _hostVersion = -1;

    public static int HostVersion
    {
      get
      {
        if (_hostVersion <= 0)
        {
          _hostVersion = Int32.Parse(GetHostVersion().Split('.')[0]);
        }

        return _hostVersion;
      }
    }

    private static string GetHostVersion()
    {
      string hostVersion = "0.0.0.0";
      try
      {
        var registryKey = Registry.CurrentUser.OpenSubKey(
          @"Software\Mozilla\NativeMessagingHosts\eltaren_msghost");
        if (registryKey != null)
        {
          var val = registryKey.GetValue("version");
          // A Firefox host key without a version value counts as version 1.
          hostVersion = val == null ? "1.0.0.0" : Convert.ToString(val);
        }
      }
      catch (Exception)
      {
      }
      return hostVersion;
    }
  }
}
