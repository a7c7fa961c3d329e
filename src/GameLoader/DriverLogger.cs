/*
 * Writes info and error lines to the Unity console, with the caller's member name, filled in by
 * CallerMemberName, in brackets in front when showMethod is true.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameLoader
{
    public static class DriverLogger
    {
        public static void Info(string text, bool showMethod, [CallerMemberName] string method = "")
        {
            Debug.Log(showMethod ? "[" + method + "] " + text : text);
        }

        public static void Error(string text, bool showMethod, [CallerMemberName] string method = "")
        {
            Debug.LogError(showMethod ? "[" + method + "] " + text : text);
        }
    }
}
