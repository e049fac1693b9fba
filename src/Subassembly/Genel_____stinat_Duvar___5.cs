/*
 * Forwards each public method to a static method found by reflection, passing the method name as
 * its only argument. The target is the first loaded assembly whose named API type exposes a public
 * static method taking one string. The MethodInfo is cached in a static field behind
 * double-checked locking, so the assembly scan stops repeating once a match is found. Until one is
 * found, every call scans again and throws InvalidOperationException.
 */
using System;
using System.Reflection;

namespace Subassembly
{
    /// <summary>
    /// Korumalı subassembly — mantık zennorel.NET'e taşındı; bu sınıf imza uyumluluğu için ince adaptör.
    /// </summary>
    public sealed class Genel_İstinat_Duvarı_5_
    {
        private static readonly object Sync = new object();
        private static MethodInfo _invoke;

        public void Draw()
        {
            Invoke(nameof(Draw));
        }

        public void GetLogicalNames()
        {
            Invoke(nameof(GetLogicalNames));
        }

        public void GetInputParameters()
        {
            Invoke(nameof(GetInputParameters));
        }

        public void GetOutputParameters()
        {
            Invoke(nameof(GetOutputParameters));
        }

        private static void Invoke(string methodName)
        {
            var method = ResolveInvokeMethod();
            try
            {
                // The target is static, so the instance argument is null.
                method.Invoke(null, new object[] { methodName });
            }
            catch (TargetInvocationException tex) when (tex.InnerException != null)
            {
                // Unwraps the reflection wrapper so callers see the target's own exception type.
                throw tex.InnerException;
            }
        }

        private static MethodInfo ResolveInvokeMethod()
        {
            // Fast path without taking the lock. The second check inside the lock stops two
            // threads from both scanning and assigning.
            if (_invoke != null) return _invoke;
            lock (Sync)
            {
                if (_invoke != null) return _invoke;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = null;
                    try
                    {
                        // Lookup errors from any single assembly are swallowed, so one failing
                        // assembly does not end the scan.
                        t = asm.GetType("_valmeTia.OneE1ProtectedSubassemblyApi", false, false);
                    }
                    catch
                    {
                    }

                    if (t == null)
                    {
                        continue;
                    }

                    var m = t.GetMethod(
                        "InvokeGeneralRetainingWall",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new[] { typeof(string) },
                        null);
                    if (m != null)
                    {
                        _invoke = m;
                        return m;
                    }
                }

                throw new InvalidOperationException(
                    "zennorel.NET ana eklentisi veya korumali subassembly API'si yuklu degil.");
            }
        }
    }
}
