using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EltaRen;
using LinCom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>The request's fields, in order, that fill the method's parameters.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ParamertersAttribute : Attribute
    {
        public string[] Names { get; }

        public ParamertersAttribute(string[] names)
        {
            Names = names;
        }
    }

    /// <summary>
    /// Serves one session: a request {"Id": …, "Method": "Name", &lt;parameters by name&gt;} calls the
    /// dispatcher's public method of that name on the synchronization context, and its result,
    /// a JToken or a Task of one, goes back as {"Id": …, "Result": …}. A request that can't be
    /// served gets BuildQuitMessage's answer as its Result.
    /// </summary>
    public class UBDispatcher
    {
        const string CLASS_NAME = "UBDispatcher";

        private SynchronizationContext _synchronizationContext;

        public ISession Session { get; }

        public UBDispatcher(ISession session, SynchronizationContext synchronizationContext)
        {
            Session = session;
            _synchronizationContext = synchronizationContext;
            session.OnReceived = OnReceived;
        }

        public virtual void OnClose()
        {
        }

        private void OnReceived(string message)
        {
            _synchronizationContext.Post(async _ =>
            {
                JObject answer = await Dispatch(message);
                Session.DoSend(answer.ToString(Formatting.None));
            }, null);
        }

        private async Task<JObject> Dispatch(string message)
        {
            JToken id = null;
            try
            {
                JObject request = JObject.Parse(message);
                id = request["Id"];
                string name = (string)request["Method"];
                MethodInfo method = GetType().GetMethod(name ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (method == null)
                    throw new MissingMethodException(GetType().Name + "." + name);
                string[] names = method.GetCustomAttribute<ParamertersAttribute>()?.Names ?? new string[0];
                object[] args = method.GetParameters()
                    .Select((parameter, i) => request[names[i]]?.ToObject(parameter.ParameterType))
                    .ToArray();
                object result = method.Invoke(this, args);
                return new JObject { ["Id"] = id, ["Result"] = result is Task<JToken> task ? await task : (JToken)result };
            }
            catch (Exception e)
            {
                e = (e as TargetInvocationException)?.InnerException ?? e;
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return new JObject { ["Id"] = id, ["Result"] = BuildQuitMessage(e as ReportableException ?? new ReportableException(e.Message, e)) };
            }
        }

        /// <summary>
        /// The answer of a recording or call that ends in an error: Status Exit with the error's code
        /// and message, taken from the ReportableException that it wraps, if any.
        /// </summary>
        protected JObject BuildQuitMessage(ReportableException ex)
        {
            ReportableException reported = ex.InnerException as ReportableException ?? ex;
            return new JObject
            {
                ["Status"] = (int)Status.Exit,
                ["Action"] = "exit",
                ["ErrorCode"] = (int)reported.ErrorCode,
                ["ErrorString"] = string.IsNullOrEmpty(reported.Message) ? ex.InnerException?.Message : reported.Message
            };
        }
    }
}
