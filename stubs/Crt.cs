// Stand-in for the C++/CLI runtime support that a mixed-mode build links into Module1, written from its callers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

// Native types that the module's externs name; only pointers to them cross into managed code.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _masterListT { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct F_TypedValsT { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _EXCEPTION_POINTERS { }

namespace CrtImplementationDetails
{
    internal enum Progress { NotStarted, Started, Finished }

    internal enum __scrt_native_startup_state { uninitialized }

    // Holds a gcroot: the GCHandle of the message that a load failure reports.
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct gcroot { }

    internal class ThisModule { }

    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message) { }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public Exception NestedException { get; }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }
    }

    internal class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += Uninitialize;
            AppDomain.CurrentDomain.ProcessExit += Uninitialize;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers) handlers.Push(handler);
        }

        private void Uninitialize(object sender, EventArgs e)
        {
            lock (handlers)
            {
                while (handlers.Count > 0) handlers.Pop()(sender, e);
            }
        }
    }
}

internal partial class Module1
{
    internal static bool nativeInitializationFlag;
    internal static bool defaultDomainInitialized;
    internal static int initializedDomainCount;
    internal static bool nativeCrtStarted;
    internal static bool nativeInitializedInDomain;
    internal static unsafe void* __onexitbegin_m;
    internal static unsafe void* __onexitend_m;
    internal static ulong __exit_list_size_m;
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    internal static uint __scrt_native_dllmain_reason;

    // A mixed module's constructor: the first use of Module1 runs the load stages.
    unsafe static Module1()
    {
        LanguageSupport languageSupport;
        LanguageSupport* s = ConstructLanguageSupport(&languageSupport);
        try
        {
            InitializeLanguageSupport(s);
        }
        finally
        {
            DestroyLanguageSupport(s);
        }
    }

    internal static unsafe void InitializeModule(LanguageSupport* s)
    {
        if (NeedsInitialization())
        {
            InitializeDefaultAppDomain(s);
            defaultDomainInitialized = true;
        }
        InitializedPerProcess = Progress.Started;
        _initatexit_m();
        InitializedPerProcess = Progress.Finished;
        InitializedPerAppDomain = Progress.Started;
        _initatexit_app_domain();
        InitializedPerAppDomain = Progress.Finished;
        Initialized = 1;
        InitializeUninitializer(s);
    }

    internal static unsafe void DoNothingInDefaultDomain() => DoNothing(null);

    internal static unsafe void UninitializeInDefaultDomain() => UninitializeDefaultDomain(null);

    internal static bool IsDefaultDomain() => true;

    internal static bool CanStartNative() => false;

    internal static unsafe void SetLockHandle(object value) => lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();

    internal static object GetLockObject() => ((GCHandle?)GetLockHandle())?.Target;

    internal static unsafe void FreeLockHandle()
    {
        ((GCHandle)GetLockHandle()).Free();
        lockHandle = null;
    }

    internal static unsafe void _exit_callback() => RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size_m);

    internal static unsafe void _app_exit_callback() => RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);

    // Calls the list's functions last first, frees it and drops the lock reference its _initatexit took.
    private static unsafe void RunExitList(ref void* begin, ref void* end, ref ulong size)
    {
        if (begin == null) return;
        void** first = (void**)DecodePointer(begin);
        for (void** entry = (void**)DecodePointer(end); entry > first;)
        {
            ((delegate*<void>)DecodePointer(*--entry))();
        }
        Marshal.FreeHGlobal(new IntPtr(first));
        begin = end = null;
        size = 0;
        ReleaseLockReference();
    }

    /// <summary>
    /// Destroys the elements last first, as the runtime's version does. If a destructor throws, the
    /// remaining elements are left undestroyed here, whereas the runtime's version destroys them
    /// before the exception propagates.
    /// </summary>
    internal static unsafe void __ehvec_dtor(void* ptr, ulong size, ulong count, delegate*<void*, void> destructor)
    {
        while (count > 0) destructor((byte*)ptr + --count * size);
    }
}
