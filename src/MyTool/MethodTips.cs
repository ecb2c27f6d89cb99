/*
 * Attribute that attaches an arbitrary tips object to a method, with lookups that read it back as
 * T and fall back to the caller's default when the method, the attribute or a usable value is
 * missing.
 */
using System;
using System.Reflection;

namespace MyTool
{
    /// <summary>
    /// 能根据方法名获取Tips
    /// </summary>
    class MethodTips : Attribute
    {
        public object tips { get; }
        public MethodTips(Object tips)
        {
            this.tips = tips;

        }
        public static T GetMethodTips<T>(MethodInfo info, T dftVal)
        {
            T ret = dftVal;
            try
            {
                // Only the first custom attribute is checked. If the list is empty, the first
                // attribute is not a MethodTips, or the cast to T fails, the exception is
                // swallowed and dftVal is returned.
                var description = info.GetCustomAttributes(false)[0] as MethodTips;
                ret = (T)description.tips;
            }
            catch
            {

            }
            return ret;
        }
        public static T GetMethodTips<T>(object obj, string methodName, T dftVal)
        {
            if (obj == null)
                return dftVal;
            T ret = dftVal;
            var info = MyTools.GetMethodInfo(obj.GetType(), methodName);
            if (info != null)
            {
                ret = GetMethodTips<T>(info, dftVal);
            }
            return ret;
        }
    }
}
