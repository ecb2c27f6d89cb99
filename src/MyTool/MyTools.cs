/*
 * Static helpers for reading and writing dictionary entries, looking up public methods and
 * properties by reflection, and joining strings or bytes into text. Each method stands alone and
 * none keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace MyTool
{
    public static class MyTools
    {
        // 取字典中的值，没有该键时返回默认值
        public static V GetDictionaryValue<K, V>(Dictionary<K, V> dict, K key, V dftVal = default(V))
        {
            V value;
            // The null checks run before TryGetValue, so a null dictionary or null key gives
            // dftVal instead of an exception.
            if (dict != null && key != null && dict.TryGetValue(key, out value))
            {
                return value;
            }
            return dftVal;
        }
        // 向字典中添加值，replace为true时覆盖已有的键
        public static void AddDictonaryValue<K, V>(Dictionary<K, V> dict, K key, V value, bool replace)
        {
            // When replace is false, an existing key keeps its old value and the new one is
            // dropped without notice.
            if (!dict.ContainsKey(key))
            {
                dict.Add(key, value);
            }
            else if (replace)
            {
                dict[key] = value;
            }
        }
        public static MethodInfo GetMethodInfo(Type type, string name)
        {
            // This returns the first public method with that name in reflection order, so with
            // overloads the one returned is not fixed. It gives null when no method has the name.
            return type.GetMethods().FirstOrDefault(m => m.Name == name);
        }
        // 返回的字典：{ 方法名：MethodInfo }，只含返回类型与参数类型都相符的公开实例方法
        public static Dictionary<string, MethodInfo> GetPublicMethods(Type type, Type returnType, params Type[] paramTypes)
        {
            var methods = new Dictionary<string, MethodInfo>();
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                // SequenceEqual compares parameter types in order, so passing no paramTypes
                // matches only parameterless methods. Methods are keyed by name, so of two
                // matching methods with the same name the last one enumerated is kept.
                if (m.ReturnType == returnType && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(paramTypes))
                {
                    methods[m.Name] = m;
                }
            }
            return methods;
        }
        public static string GetClassName(object obj)
        {
            return obj.GetType().Name;
        }
        public static List<string> GetPropertyNames(object obj)
        {
            return obj.GetType().GetProperties().Select(p => p.Name).ToList();
        }
        public static string ListToString(List<string> list, string separator)
        {
            return string.Join(separator, list);
        }
        public static object GetObjectValueByName(object obj, string name)
        {
            // An unknown property name gives null rather than an exception.
            return obj.GetType().GetProperty(name)?.GetValue(obj, null);
        }
        // 字节转十六进制字符串，如 "01 03 00 00"
        public static string ByteToHexStr(byte[] bytes, string separator)
        {
            // X2 gives two uppercase hex digits per byte, so {0x01, 0xAB} with " " gives "01 AB".
            // An empty array gives an empty string.
            return string.Join(separator, bytes.Select(b => b.ToString("X2")));
        }
    }
}
