using System;
using Il2CppInterop.Runtime;

namespace DALVOTEC.ZenroLix
{
    internal static class Statics
    {
        /// <summary>
        /// True if T's native class has a field of that name that is static and not a literal constant.
        /// </summary>
        public static bool Writable<T>(string field)
        {
            try
            {
                // Zero when interop has no native class registered for T.
                IntPtr cls = Il2CppClassPointerStore<T>.NativeClassPtr;
                if (cls == IntPtr.Zero) return false;
                IntPtr f = IL2CPP.GetIl2CppField(cls, field);
                if (f == IntPtr.Zero) return false;
                int flags = IL2CPP.il2cpp_field_get_flags(f);
                // 0x10 and 0x40 are the static and literal field attribute bits from the ECMA-335
                // field flags.
                return (flags & 0x10) != 0 && (flags & 0x40) == 0;   // static, not literal
            }
            catch { return false; }
        }
    }
}
