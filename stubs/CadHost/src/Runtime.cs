// Stand-in for the CAD host's runtime types: command registration, the plug-in entry interface and
// the host's exception.
using System;

#if AUTOCAD
namespace Autodesk.AutoCAD.Runtime
#elif GSTARCAD
namespace GrxCAD.Runtime
#elif ZWCAD
namespace ZwSoft.ZwCAD.Runtime
#endif
{
    /// <summary>
    /// The host creates the plug-in's implementing class once, calls Initialize after loading and
    /// Terminate when it ends.
    /// </summary>
    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        Session = 0x200000
    }

    /// <summary>
    /// Registers a method as a command under GlobalName; a method may carry several.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
            : this(null, globalName, CommandFlags.Modal)
        {
        }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
            : this(null, globalName, flags)
        {
        }

        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            Flags = flags;
        }

        public string GroupName { get; }

        public string GlobalName { get; }

        public CommandFlags Flags { get; }
    }

    public enum ErrorStatus
    {
        OK = 0,
        NullObjectId = 5,
        InvalidInput = 6,
        KeyNotFound = 56,
        DuplicateRecordName = 70,
        WasErased = 84,
        InvalidExtents = 141,
        FileNotFound = 4,
        UnknownHandle = 91,
        NotImplementedYet = 2,
        OnLockedLayer = 38
    }

#if AUTOCAD
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : this(errorStatus, errorStatus.ToString())
        {
        }

        public Exception(ErrorStatus errorStatus, string message)
            : base(message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }
#else
    /// <summary>
    /// The host's error. GstarCAD and ZWCAD code catches Exception with this namespace imported,
    /// so here it does not take that name.
    /// </summary>
    public class CadException : System.Exception
    {
        public CadException(ErrorStatus errorStatus)
            : this(errorStatus, errorStatus.ToString())
        {
        }

        public CadException(ErrorStatus errorStatus, string message)
            : base(message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }
#endif
}
