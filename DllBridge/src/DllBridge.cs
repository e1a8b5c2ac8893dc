/*
 * Exposes static entry points that take UTF-8 strings and callback delegates, forward each request
 * to InstanceCreator, and hand results back as strings. Every non-string result passes through
 * toJson before it reaches a callback. The Invoke methods report twice: the value InstanceCreator
 * returns straight away goes to cbImmediateReturn, and later results go to the other callbacks.
 * Exceptions are logged to the console and then sent as JSON through the error or result callback.
 */
using System;
using System.Web.Script.Serialization;
using DllBridge;
using System.Runtime.InteropServices;

namespace DllBridge {

    public class DllBridge {

    internal static string TAG = "DllBridge";

    public static async void LoadDllAssemblies([MarshalAs(UnmanagedType.LPUTF8Str)] string filesCommaSep,
        InstanceCreator.StringResultDelegate callback)
    {
            try {
            // The split does no trimming, so "a.dll, b.dll" yields "a.dll" and " b.dll" with a
            // leading space, and an empty input yields one empty entry.
            string[] filesToLoad = filesCommaSep.Split(',');

            InstanceCreator.LoadAssembliesWhitelist(filesToLoad, (object s) =>
            {
                callback(toJson(s));
            });
            } catch (Exception ex)
            {
            System.Console.WriteLine(TAG + " Error: LoadDllAssemblies " + ex.ToString());
            // The caller gets the serialized exception through the same callback used for success,
            // so it must tell the two apart from the content.
            callback(toJson(ex));
            }
    }

    public static async void CreateInstance(string assemblyName, string className, string instanceName)
    {
            try
            {
            InstanceCreator.CreateInstance(assemblyName, className, instanceName, null);
            }
            catch (Exception ex)
            {
            System.Console.WriteLine(TAG + " Error: CreateInstance " + ex.ToString());
            }
    }

    public static async void Invoke(string instanceName, string methodName, [MarshalAs(UnmanagedType.LPUTF8Str)] string jsonOfInputArgs,
       InstanceCreator.StringResultDelegate cbImmediateReturn,
       InstanceCreator.StringResultDelegate callback)
    {
            try {
            string immResult = InstanceCreator.DoInvokeAsync3(instanceName, methodName, jsonOfInputArgs, (object s) =>
            {
                callback(toJson(s));
            });

            // This runs only after DoInvokeAsync3 has returned, and it sends the string unchanged,
            // without toJson.
            cbImmediateReturn(immResult);

        } catch (Exception ex)
            {
            System.Console.WriteLine(TAG + " Error: Invoke " + ex.ToString());
            callback(toJson(ex));
            }
        }

        public static async void InvokeSpecialStringStringString(string instanceName, string methodName, [MarshalAs(UnmanagedType.LPUTF8Str)] string string1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string string2, [MarshalAs(UnmanagedType.LPUTF8Str)] string string3,
            InstanceCreator.StringResultDelegate cbImmediateReturn,
            InstanceCreator.StringResultDelegate callback)
        {
            try {
                // Same flow as Invoke, but the three UTF-8 strings are passed as separate
                // arguments instead of one JSON argument string.
                string immResult = InstanceCreator.DoInvokeAsyncThreeParams(instanceName, methodName, string1, string2, string3, (object s) =>
                {
                    callback(toJson(s));
                });

                cbImmediateReturn(immResult);

            } catch (Exception ex)
            {
                System.Console.WriteLine(TAG + " Error: Invoke " + ex.ToString());
                callback(toJson(ex));
            }
        }

        public static async void InvokeMethod(string instanceName, string methodName,[MarshalAs(UnmanagedType.LPUTF8Str)] string jsonOfInputArgs,
            InstanceCreator.ResultDelegate cbImmediateReturn, InstanceCreator.ResultDelegate cbError, InstanceCreator.ResultDelegate cbSuccess) {
            try {
                // Each of the six values given to the error or success delegate is converted
                // separately, so the native side always receives six strings or nulls.
                string immResult = InstanceCreator.DoInvokeAsync3TwoCallbacksWReturn(instanceName, methodName, jsonOfInputArgs, (object s1, object s2, object s3, object s4, object s5, object s6) => {
                    cbError(toJson(s1), toJson(s2), toJson(s3), toJson(s4), toJson(s5), toJson(s6));                 
                }, (object s1, object s2, object s3, object s4, object s5, object s6) =>
                {
                    cbSuccess(toJson(s1), toJson(s2), toJson(s3), toJson(s4), toJson(s5), toJson(s6));
                });
                // Only the first slot carries the immediate result; the other five are null.
                cbImmediateReturn(immResult, null, null, null, null, null);
            } catch (Exception ex)
            {
                System.Console.WriteLine(TAG + " Error: InvokeMethod " + ex.ToString());
                // CreateInstance, which has no callback, is the one entry point that only logs its
                // failures to the console.
                cbError(toJson(ex), null, null, null, null, null);
            }
        }

        static string toJson(object obj)
    {
        try
        {
            // Strings pass through as they are, so "abc" comes back as abc and not as the quoted
            // JSON string "\"abc\"".
            if (obj is string) {
                return obj.ToString();
            }
            // Raising MaxJsonLength to int.MaxValue stops the serializer's default length limit
            // from rejecting large results.
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return json.Serialize(obj);
            } catch (Exception ex)
            {
            System.Console.WriteLine(TAG + " Error: toJson " + ex.ToString());
            // If serialization fails, the caller gets the object's ToString text instead of JSON.
            return obj.ToString();
            } 
    }
  


}
}
