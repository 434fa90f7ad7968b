/*
 * Declares the WebSocket service types that Program registers on its server, each a WSBase
 * subclass with an empty constructor and a Name override returning a PluginConst string.
 * Connection handling therefore comes entirely from WSBase.
 */
using WebSocketSharp;
using ServerPlugins;

namespace Deputy
{
    /// <summary>
    /// Program registers this type under WSNAME_RECORDER, the same constant its Name returns.
    /// </summary>
    class WSRecorder : WSBase
    {
        public override string Name
        {
            get
            {
                return ServerPlugins.PluginConst.WSNAME_RECORDER;
            }
        }

        /// <summary>
        /// The constructor must stay parameterless, since AddWebSocketService creates instances
        /// through the type argument.
        /// </summary>
        public WSRecorder()
        {
        }
    }

    class WSExplorer : WSBase
    {
        public override string Name
        {
            get
            {
                return ServerPlugins.PluginConst.WSNAME_EXPLORER;
            }
        }

        public WSExplorer()
        {
        }
    }

    class WSEngine : WSBase
    {
        public override string Name
        {
            get
            {
                return ServerPlugins.PluginConst.WSNAME_ENGINE;
            }
        }

        public WSEngine()
        {
        }
    }

    class WSUtils : WSBase
    {
        public override string Name
        {
            get
            {
                return ServerPlugins.PluginConst.WSNAME_UTILS;
            }
        }

        public WSUtils()
        {
        }
    }

    class WSEncryptor : WSBase
    {
        public override string Name
        {
            get
            {
                return ServerPlugins.PluginConst.WSNAME_UTILS;
            }
        }

        public WSEncryptor()
        {
        }
    }
}
