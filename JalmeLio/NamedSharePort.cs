/*
 * Shares one port number between processes through a 32-byte named memory map guarded by a named
 * mutex, both named from T's prefix. T must expose static NamePrefix, HostVersion and DefaultPort
 * properties, which the private constructor reads by reflection when Instance first creates the
 * single object for that T. WritePort stores the port with a marker in its upper bits. ReadPort
 * accepts a stored value only if that marker is present; otherwise it keeps the last known port or
 * falls back to the default. The static Port property routes both directions through Instance.
 */
using System;
using System.Reflection;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace JalmeLio
{
    /// <summary>
    /// 使用内存共享方式交换UiBot信息
    /// </summary>
    public class NamedSharePort<T> : IDisposable
    {
        /// <summary>
        /// The marker is OR-ed into the stored value above the 16 port bits, so a zero-filled map
        /// never passes the check in ReadPort.
        /// </summary>
        private const int MASK = 0x5A5A0000;
        /// <summary>
        /// Size of the map in bytes; only the first four bytes, one Int32, are used.
        /// </summary>
        private const int CAPACITY = 32;

        /// <summary>
        /// Means no port is known yet; ReadPort replaces it with the default port.
        /// </summary>
        private const int INVALID_PORT = -1;

        private MemoryMappedFile _mmf;
        private Mutex _mutex;
        private int _port;
        /// <summary>
        /// 命名前缀
        /// </summary>
        private string _namePrefix;

        /// <summary>
        /// Msghost的版本
        /// </summary>
        private int _hostVersion;

        /// <summary>
        /// 默认端口(旧版)
        /// </summary>
        private int _defaultPort;
        private static object singleLock = new object();

        #region 构造函数以及获取实例
        private static NamedSharePort<T> _instance = null;

        public static NamedSharePort<T> Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The second null test inside the lock stops two threads that both saw null
                    // from creating two instances.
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
            // HostVersion is read only here, so a later Flush on T does not change the version an
            // existing instance uses.
            _namePrefix = (string)typeof(T).GetProperty("NamePrefix").GetValue(null, null);
            _hostVersion = (int)typeof(T).GetProperty("HostVersion").GetValue(null, null);
            _defaultPort = (int)typeof(T).GetProperty("DefaultPort").GetValue(null, null);

            string mmfName = _namePrefix + "_PORT";
            string mutexName = mmfName + "_MUTEX";
            // Any process using the same prefix opens the same mapping, whichever one created it.
            // Mono keeps a named map inside its own process: on Unix the map is a file of /dev/shm, shared by name.
            _mmf = Environment.OSVersion.Platform == PlatformID.Unix
                ? MemoryMappedFile.CreateFromFile(Path.Combine("/dev/shm", mmfName), FileMode.OpenOrCreate, null, CAPACITY)
                : MemoryMappedFile.CreateOrOpen(mmfName, CAPACITY);
            // Opens the mutex if another process already created it; otherwise creates it unowned
            // so the first WaitOne can acquire it.
            if (!Mutex.TryOpenExisting(mutexName, out _mutex))
            {
                bool created;
                _mutex = new Mutex(false, mutexName, out created);
            }

            // Msghost 3.x及以下版本默认使用9634，更高版本的端口从共享内存中获取
            _port = (_hostVersion <= 3) ? _defaultPort : INVALID_PORT;
        }
        #endregion

        /// <summary>
        /// 从命名的共享内存中获取Port
        /// </summary>
        public int ReadPort()
        {
            _mutex.WaitOne();
            try
            {
                using (MemoryMappedViewStream stream = _mmf.CreateViewStream(0, CAPACITY))
                {
                    BinaryReader reader = new BinaryReader(stream);
                    // A newly created map holds zeros, and zero fails the marker test below.
                    int port = reader.ReadInt32();

                    //验证端口是否有效，而不是简单判断是否是默认值INVALID_PORT
                    if ((port & MASK) == MASK)
                    {
                        // Keeps the low 16 bits, so a stored 0x5A5A3039 gives port 12345. Without
                        // the marker, _port keeps its previous value: the default for hosts up to
                        // version 3, or the last valid port read.
                        _port = port & 0xffff;
                    }
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }

            //如果共享内存中没有获取到有效的值，则采用默认端口（支持旧版本）
            _port = (_port == INVALID_PORT) ? _defaultPort : _port;

            // With host version 4 and an empty map, this returns DefaultPort, which is 9634 for
            // FirefoxHost.
            return _port;
        }

        /// <summary>
        /// 将Port写入命名的共享内存，提供给插件使用
        /// </summary>
        /// <param name="port">兼容Chrome/Firefox的Port，而不仅仅是Firefox的Port</param>
        public void WritePort(int port)
        {
            //先在实例的变量中写入该端口信息
            _port = port;

            _mutex.WaitOne();
            try
            {
                //在共享内存中写入端口信息供插件使用
                using (MemoryMappedViewStream stream = _mmf.CreateViewStream())
                {
                    BinaryWriter writer = new BinaryWriter(stream);
                    // Writes port 12345 as 0x5A5A3039 at offset 0. Only ports from 0 to 0xFFFF
                    // read back unchanged, because ReadPort keeps just the low 16 bits.
                    writer.Write(_port | MASK);
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// 获取/设置Uibot使用的端口
        /// </summary>
        public static int Port
        {
            // Each get takes the mutex and reads the map again, so a port written by another
            // process is seen on the next access.
            get
            {
                return Instance.ReadPort();
            }
            set
            {
                Instance.WritePort(value);
            }
        }

        #region 释放共享名称池的内存资源
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        private bool _isDisposed = false;

        /// <summary>
        /// The finalizer passes false and leaves the mutex and map alone, since those objects may
        /// already have been finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
            {
                _mutex.Dispose();
                _mmf.Dispose();
            }

            _isDisposed = true;
        }

        //使用析构函数来做垃圾回收
        ~NamedSharePort()
        {
            Dispose(false);
        }
        #endregion
    }
}
