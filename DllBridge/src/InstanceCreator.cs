using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace DllBridge {

    /// <summary>
    /// Loads the whitelisted assemblies, keeps named instances of their classes and calls their
    /// methods by name for DllBridge.
    /// </summary>
    public class InstanceCreator {

        public delegate void StringResultDelegate(string result);

        public delegate void ResultDelegate(string s1, string s2, string s3, string s4, string s5, string s6);

        static readonly ConcurrentDictionary<string, Assembly> allowedAssemblies = new ConcurrentDictionary<string, Assembly>();
        static readonly ConcurrentDictionary<string, object> instances = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Loads each file (a bare name is looked up beside DllBridge.dll) and allows its classes
        /// for CreateInstance. The callback gets, per file, the assembly's name or the error.
        /// </summary>
        public static void LoadAssembliesWhitelist(string[] files, Action<object> callback)
        {
            string bridgeFolder = Path.GetDirectoryName(typeof(InstanceCreator).Assembly.Location);
            foreach (string file in files)
            {
                try
                {
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(bridgeFolder, file));
                    allowedAssemblies[assembly.GetName().Name] = assembly;
                    callback(assembly.GetName().Name);
                }
                catch (Exception ex)
                {
                    callback("Error: " + file + " " + ex.Message);
                }
            }
        }

        public static void CreateInstance(string assemblyName, string className, string instanceName, Action<object> callback)
        {
            if (!allowedAssemblies.TryGetValue(assemblyName, out Assembly assembly))
            {
                throw new InvalidOperationException("Assembly " + assemblyName + " is not loaded from the whitelist");
            }
            instances[instanceName] = Activator.CreateInstance(assembly.GetType(className, true));
            callback?.Invoke(instanceName);
        }

        public static string DoInvokeAsync3(string instanceName, string methodName, string json, Action<object> callback)
        {
            object instance = instances[instanceName];
            MethodInfo method = instance.GetType().GetMethod(methodName);
            return Call(instance, method, json, CallbackOfType(method.GetParameters()[1].ParameterType, callback));
        }

        public static string DoInvokeAsyncThreeParams(string instanceName, string methodName, string s1, string s2, string s3, Action<object> callback)
        {
            object instance = instances[instanceName];
            return Call(instance, instance.GetType().GetMethod(methodName), s1, s2, s3, callback);
        }

        public static string DoInvokeAsync3TwoCallbacksWReturn(string instanceName, string methodName, string json,
            Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            object instance = instances[instanceName];
            return Call(instance, instance.GetType().GetMethod(methodName), json, callback, callback2);
        }

        /// <summary>
        /// A callback that takes several values hands them on to the single-value callback as one
        /// object[].
        /// </summary>
        static object CallbackOfType(Type callbackType, Action<object> callback)
        {
            switch (callbackType.GetGenericArguments().Length)
            {
                case 3:
                    return new Action<object, object, object>((s1, s2, s3) => callback(new[] { s1, s2, s3 }));
                case 4:
                    return new Action<object, object, object, object>((s1, s2, s3, s4) => callback(new[] { s1, s2, s3, s4 }));
                default:
                    return callback;
            }
        }

        /// <summary>
        /// Invokes the method and rethrows what it throws as itself, not wrapped in a
        /// TargetInvocationException.
        /// </summary>
        static string Call(object instance, MethodInfo method, params object[] args)
        {
            try
            {
                return method.Invoke(instance, args)?.ToString();
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
