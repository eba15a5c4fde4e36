// Stand-in for the host software's logger: writes each line to the console.
using System;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            Console.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        private static readonly DAIOLogger Logger = new DAIOLogger();

        public static DAIOLogger GetCurrentClassLogger() => Logger;
    }
}

namespace ViperExceptions
{
    /// <summary>Stand-in for the host software's exception: an operation failed with an error code.</summary>
    public class ViperException : Exception
    {
        public ViperException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
