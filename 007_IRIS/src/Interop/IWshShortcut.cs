namespace IWshRuntimeLibrary
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The members IRIS sets on a Windows Script Host shortcut, declared as its dispatch interface
    /// so App's cast compiles without a COM interop reference.
    /// </summary>
    [ComImport]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(1005)]
        string TargetPath { get; set; }

        [DispId(1007)]
        string WorkingDirectory { get; set; }

        [DispId(2001)]
        void Save();
    }
}
