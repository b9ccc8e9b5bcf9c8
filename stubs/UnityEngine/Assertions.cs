// Stand-in for UnityEngine.Assertions: Assert, throwing an AssertionException on failure.
using System;

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage)
            : base(userMessage == null ? message : message + "\n" + userMessage) { }
    }

    /// <summary>
    /// These checks always run here; Unity strips the calls unless UNITY_ASSERTIONS is defined.
    /// </summary>
    public static class Assert
    {
        public static void IsTrue(bool condition) => IsTrue(condition, null);

        public static void IsTrue(bool condition, string message)
        {
            if (!condition) throw new AssertionException("Assertion failure. Value was False\nExpected: True", message);
        }
    }
}
