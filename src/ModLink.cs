/*
 * Finds a type by full name in the loaded assemblies and accepts it only if its public static
 * ApiVersion field matches the wanted version, then reaches its public static members by name. Api
 * resolves lazily and caches the outcome, and Method and Prop cache each lookup per name. TryCall
 * and TryGet wrap every access, and GetBool, Strings and Do build on them with fallbacks. Each
 * failure goes through Fail, which counts consecutive failures, and each success resets that
 * count.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DefinitelyNotCheats
{
    // Reflection access to another mod's public API class (by full name), through its own
    // versioning contract: an "ApiVersion" constant plus public static methods and properties.
    // A missing or changed member only loses its own menu line; a third failure in a row turns
    // the whole menu off for that mod until the game restarts.
    internal sealed class ModLink
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Static;
        private readonly string _typeName;
        private readonly string _label;
        private readonly int _wantedApi;
        private readonly bool _orNewer;
        private Type _api;
        private bool _resolved;
        /// <summary>
        /// Reset to zero by any successful call or property read, so only unbroken runs of failures
        /// count.
        /// </summary>
        private int _failsInRow;
        /// <summary>
        /// Once set, Api returns null, so Present is false and the menus built on this link hide
        /// themselves.
        /// </summary>
        private bool _off;
        /// <summary>
        /// Lookups are cached per name, including a null result, so a member that wasn't found is
        /// not searched for again.
        /// </summary>
        private readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>();
        private readonly Dictionary<string, PropertyInfo> _props = new Dictionary<string, PropertyInfo>();

        internal ModLink(string typeName, string label, int wantedApi, bool orNewer)
        {
            _typeName = typeName;
            _label = label;
            _wantedApi = wantedApi;
            _orNewer = orNewer;
        }

        internal string Label { get { return _label; } }

        internal Type Api
        {
            get
            {
                if (_off) return null;
                if (_resolved) return _api;
                Type found = null;
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (var i = 0; i < assemblies.Length; i++)
                {
                    try
                    {
                        // Stops at the first assembly that defines the name; the false argument
                        // makes a missing type return null instead of throwing.
                        var t = assemblies[i].GetType(_typeName, false);
                        if (t != null)
                        {
                            found = t;
                            break;
                        }
                    }
                    catch
                    {
                        // a broken assembly can't answer GetType
                    }
                }
                if (found != null)
                {
                    var version = -1;
                    try
                    {
                        var versionField = found.GetField("ApiVersion", Flags);
                        // A missing or unconvertible field leaves -1, which never meets a wanted
                        // version of 0 or above.
                        if (versionField != null) version = Convert.ToInt32(versionField.GetValue(null));
                    }
                    catch
                    {
                        version = -1;
                    }
                    // With orNewer, a wanted version of 1 accepts 1, 2 and up; without it, only
                    // exactly 1 passes.
                    var usable = _orNewer ? version >= _wantedApi : version == _wantedApi;
                    if (!usable)
                    {
                        Plugin.Log.LogInfo("DNC: " + _label + " found but its API is version " + version + " (want " + (_orNewer ? "at least " : "") + _wantedApi + "); " + _label + " menu hidden");
                        found = null;
                    }
                    else Plugin.Log.LogInfo("DNC: " + _label + " API " + version + " found");
                }
                // Outside a game a miss stays unresolved, so each later read scans the assemblies
                // again and repeats any version-mismatch log line.
                _api = found;
                // Only settle on "not there" once in a game, when every mod has loaded.
                if (found != null || Game.InGame) _resolved = true;
                return _api;
            }
        }

        internal bool Present { get { return Api != null; } }

        private MethodInfo Method(string name)
        {
            MethodInfo m;
            if (_methods.TryGetValue(name, out m)) return m;
            var t = Api;
            m = t == null ? null : t.GetMethod(name, Flags);
            _methods[name] = m;
            return m;
        }

        private PropertyInfo Prop(string name)
        {
            PropertyInfo p;
            if (_props.TryGetValue(name, out p)) return p;
            var t = Api;
            p = t == null ? null : t.GetProperty(name, Flags);
            _props[name] = p;
            return p;
        }

        internal bool TryCall(string name, out object result, params object[] args)
        {
            result = null;
            try
            {
                var m = Method(name);
                if (m == null) throw new MissingMethodException(_typeName, name);
                result = m.Invoke(null, args);
                _failsInRow = 0;
                return true;
            }
            catch (Exception ex)
            {
                Fail(name, ex);
                return false;
            }
        }

        internal bool TryGet(string name, out object result)
        {
            result = null;
            try
            {
                var p = Prop(name);
                if (p == null) throw new MissingMemberException(_typeName, name);
                result = p.GetValue(null, null);
                _failsInRow = 0;
                return true;
            }
            catch (Exception ex)
            {
                Fail(name, ex);
                return false;
            }
        }

        internal bool GetBool(string name)
        {
            object v;
            // False when the property is missing, throws, or holds anything other than a bool
            // true.
            return TryGet(name, out v) && v is bool && (bool)v;
        }

        internal string[] Strings(string name, params object[] args)
        {
            object v;
            if (!TryCall(name, out v, args)) return new string[0];
            // A failed call and a result that isn't a string array both give an empty array, so
            // callers can loop without null checks.
            return v as string[] ?? new string[0];
        }

        /// <summary>Call a bool-returning action; null when it went through, else a line to show and reply with.</summary>
        internal string Do(string name, params object[] args)
        {
            object ok;
            if (!TryCall(name, out ok, args)) return _label + " couldn't do that (see the log).";
            // A non-bool result, including null from a void method, counts as success.
            if (ok is bool && !(bool)ok) return _label + " couldn't do that right now (" + name + " said no).";
            return null;
        }

        private void Fail(string what, Exception ex)
        {
            // Invoke wraps the target's exceptions in TargetInvocationException, so the inner one
            // is logged to get a useful type and message.
            var real = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            Plugin.Log.LogWarning("DNC: " + _label + " " + what + " failed: " + real.GetType().Name + ": " + real.Message);
            _failsInRow++;
            // The !_off test keeps the switch-off warning to one log line; fail, fail, success,
            // fail leaves the count at 1.
            if (_failsInRow >= 3 && !_off)
            {
                _off = true;
                Plugin.Log.LogWarning("DNC: " + _label + " failed 3 times in a row; its menu is off until the game restarts");
            }
        }
    }
}
