/*
 * Loads the plugin assembly and resolves the class by name, throwing if it is missing. Each method
 * name may be followed by a JSON object of arguments. A "$N" value in that object is swapped for
 * the JSON result of call N, counted from 1. The first fitting public method is invoked, its
 * result printed as JSON and kept for later references. One instance is created on the first
 * non-static call and reused after that. The exit code is 2 for bad usage, 1 for any error and 0
 * when every call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PluginHost
{
    /// <summary>
    /// Plays the automation engine's part: loads a plugin assembly, creates the named class once,
    /// calls the named methods on it in turn with the arguments given as a JSON object by parameter
    /// name (optional ones left at their defaults; "$N" stands for the result of call N) and prints
    /// each result as JSON, or the error's message.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: PluginHost <plugin.dll> <Namespace.Class> <Method> [{\"parameter\": value, ...}] [<Method> [{...}] ...]");
                return 2;
            }
            List<JToken> results = new List<JToken>();
            try
            {
                Type type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
                object target = null;
                for (int i = 2; i < args.Length; i++)
                {
                    string name = args[i];
                    // An argument right after a method name that starts with "{" is that method's
                    // arguments; anything else starts the next call.
                    JObject given = i + 1 < args.Length && args[i + 1].StartsWith("{") ? JObject.Parse(args[++i]) : new JObject();
                    // ToList snapshots the matches before their values are replaced. "$0" or a
                    // reference to a call not yet made indexes outside results and ends with exit
                    // code 1.
                    foreach (JProperty p in given.Properties().Where(p => p.Value.Type == JTokenType.String && Regex.IsMatch((string)p.Value, @"^\$[0-9]+\z")).ToList())
                        p.Value = results[int.Parse(((string)p.Value).Substring(1)) - 1];
                    // Overloads are tried in order, and the first one whose parameter names fit
                    // the given ones wins.
                    MethodInfo method = type.GetMethods().FirstOrDefault(m => m.Name == name && Fits(m, given));
                    if (method == null)
                        throw new ArgumentException($"{args[1]} has no method {name} that takes the arguments {string.Join(", ", given.Properties().Select(p => p.Name))}");
                    if (target == null && !method.IsStatic)
                        target = Activator.CreateInstance(type, true);
                    object[] values = method.GetParameters()
                        .Select(p => given.TryGetValue(p.Name, out JToken v) ? v.ToObject(p.ParameterType) : p.DefaultValue)
                        .ToArray();
                    object result = method.Invoke(method.IsStatic ? null : target, values);
                    string json = JsonConvert.SerializeObject(result);
                    // The result is stored as parsed JSON, so a later "$N" passes the serialized
                    // value and not the object itself.
                    results.Add(JToken.Parse(json));
                    Console.WriteLine(json);
                }
                return 0;
            }
            catch (Exception e)
            {
                // Invoke wraps a failure inside the plugin in TargetInvocationException; the inner
                // exception names the real cause.
                Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.Error.WriteLine($"{cause.GetType().Name}: {cause.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Every parameter without a default must be given, and every given name must match a
        /// parameter. For M(a, b = 1), {"a":0} fits and {"a":0,"c":0} does not.
        /// </summary>
        private static bool Fits(MethodInfo method, JObject given)
        {
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.All(p => p.HasDefaultValue || given[p.Name] != null)
                && given.Properties().All(g => parameters.Any(p => p.Name == g.Name));
        }
    }
}
