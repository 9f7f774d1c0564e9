// Stand-in for the host's COM helpers. There is no COM here: GetActiveObject finds a stand-in
// application by its ProgId attribute, and answers as Windows does for an application that is not running.
using System.Dynamic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MkEUnavailable = unchecked((int)0x800401E3);

        private static readonly Type[] StandInApplications = { typeof(OutlookStandIn.OutlookApplication) };

        public static object GetActiveObject(string progId)
        {
            var application = StandInApplications.FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
            // An unknown ProgId also gives MK_E_UNAVAILABLE here, whereas Windows answers a ProgId
            // that is not registered with an invalid class string error (CO_E_CLASSSTRING).
            if (application == null)
                throw NotRunning();
            try
            {
                return Activator.CreateInstance(application);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public static COMException NotRunning() => new COMException("Operation unavailable (MK_E_UNAVAILABLE)", MkEUnavailable);
    }

    /// <summary>Late-bound access to an automation object's properties and methods through reflection.</summary>
    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamic(this object instance) => new ReflectionDynamicWrapper(instance);

        public static object AsDynamicWrapper(this object instance) => new ReflectionDynamicWrapper(instance);

        private sealed class ReflectionDynamicWrapper : DynamicObject
        {
            private readonly object instance;

            public ReflectionDynamicWrapper(object instance) => this.instance = instance;

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = Invoke(binder.Name, BindingFlags.GetProperty, null);
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = Invoke(binder.Name, BindingFlags.InvokeMethod, args);
                return true;
            }

            private object Invoke(string name, BindingFlags kind, object[] args) =>
                instance.GetType().InvokeMember(name, kind | BindingFlags.Public | BindingFlags.Instance, null, instance, args);
        }
    }
}
