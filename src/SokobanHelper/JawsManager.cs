/*
 * Looks up a COM class by ProgID, creates one instance and caches both, then calls its Enable
 * method with true through late binding.
 */
using System;
using System.Reflection;

namespace SokobanHelper
{
    public static class JawsManager
    {
        static Type _jaws;
        static object _jawsObject;

        public static void EnableKeyHook()
        {
            if (Init())
                _jaws.InvokeMember("Enable", BindingFlags.InvokeMethod, null, _jawsObject, new object[] { true });
        }

        static bool Init()
        {
            if (_jaws != null) return true;

            _jaws = Type.GetTypeFromProgID("FreedomSci.JawsApi");
            // If the ProgID is not registered, the type stays null, so every later call retries
            // the lookup.
            if (_jaws is null) return false;

            _jawsObject = Activator.CreateInstance(_jaws);
            return true;
        }
    }
}
