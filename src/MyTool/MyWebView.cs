/*
 * Exposes C# methods to JavaScript in a page hosted by this WebView, then loads a local HTML page.
 * The constructor creates the two maps, binds to the form, and registers the form's public methods
 * shaped like long(IntPtr, IntPtr), followed by Help and ChangeURL. Every registration goes
 * through BindJsFun, so both maps stay keyed by the same names. Help sends the descriptions map as
 * JSON to a JS callback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using MB;
using log4net;
using Newtonsoft.Json;

namespace MyTool
{
  public class MyWebView : WebView
  {
    /// <summary>
    /// js绑定函数集合. <绑定name,JS函数指针>
    /// </summary>
    public Dictionary<string, wkeJsNativeFunction> JsFunMap { get; set; }

    /// <summary>
    /// js函数集合 <绑定name,js函数说明>.
    /// 此 Map 自动在调用“BindJsFun”方法绑定JS函数时,同步处理.
    /// </summary>
    public Dictionary<string, string> jsFunDescMap { get; set; }

    /// <param name="localHtmlUrl">加载的页面,是一个本地Url</param>
    public MyWebView(string localHtmlUrl, Form bindForm)
    {
      // Both maps must exist before the binding calls below, because BindJsFun adds to them.
      JsFunMap = new Dictionary<string, wkeJsNativeFunction>();
      jsFunDescMap = new Dictionary<string, string>();
      Bind(bindForm, false);
      this.BindThisClassJsFun(bindForm);

      this.BindJsFun("Help", new wkeJsNativeFunction(Help), MethodTips.GetMethodTips(this, "Help", ""));
      this.BindJsFun("ChangeURL", new wkeJsNativeFunction(ChangeURL), MethodTips.GetMethodTips(this, "ChangeURL", ""));

      //加载本机HTML,必须改为Url方式加载,因为用Url方式加载时.解析window.location.href是有值的，字符串方式读取时无值，从而导致websocket无法进行连接.
      LoadURL(Directory.GetCurrentDirectory() + localHtmlUrl);
    }

    [Obsolete]
    private void ConsoleEvent(object sender, ConsoleEventArgs e)
    {
      Console.WriteLine(e.Message);
    }

    [Obsolete]
    private void DownloadEvent(object sender, DownloadEventArgs2 e)
    {
      Console.WriteLine(e.URL);
    }

    [MethodTips("(urlStr); 打开新的URL")]
    public long ChangeURL(IntPtr jsExecState, IntPtr param)
    {
      // The current URL is the default, so a missing argument, or one that cannot be cast to
      // string, reloads the same page.
      var resultVal = GetJsOneArg(jsExecState, 0, GetURL());
      LoadURL(resultVal);
      return 0;
    }


    /// <summary>
    /// 绑定JS与C#函数之间的通信.
    /// </summary>
    public void BindJsFun(string name, wkeJsNativeFunction jsFun, string jsFunDesc)
    {
      // Dictionary.Add throws on a duplicate name, so a form method named Help or ChangeURL makes
      // the later explicit registration fail.
      JsFunMap.Add(name, jsFun);
      // A null description is stored as a default text, so Help never serializes null entries.
      jsFunDescMap.Add(name, jsFunDesc ?? "此方法没有描述信息");
      BindFunction(name, jsFun, 0);
    }

    /// <summary>
    /// 绑定指定对象中所有符合JS函数签名的公开方法.
    /// </summary>
    public void BindThisClassJsFun(object obj)
    {
      Dictionary<string, MethodInfo> methodInfos = MyTools.GetPublicMethods(obj.GetType(), typeof(long), typeof(IntPtr), typeof(IntPtr));
      foreach (var item in methodInfos.Keys) //item == key ,methodInfos[item] == value
      {
        string desc = MethodTips.GetMethodTips(methodInfos[item], string.Empty);
        // The delegate is bound to obj, so each JS call runs on that instance.
        wkeJsNativeFunction jsFun = (wkeJsNativeFunction)Delegate.CreateDelegate(typeof(wkeJsNativeFunction), obj, methodInfos[item]);
        BindJsFun(item, jsFun, desc);
      }
    }

    /// <summary>
    /// 从js传过来的函数参数集合中,获取所有参数,放入一个List<object>集合中.
    /// </summary>
    public List<Object> GetJsArgs(IntPtr es)
    {
      List<Object> rList = new List<Object>();
      for (int i = 0; i < MBApi.jsArgCount(es); i++)
      {
        // Arguments keep their JS order, so list index i matches argument i.
        rList.Add(ToNetValue(MBApi.jsArg(es, i), false));
      }
      return rList;

    }

    /// <summary>
    /// 从js的入参集合中,获取一个指定下标具体类型的参数.
    /// 自动处理了数据转换异常.如果数据转换异常,则返回默认值
    /// </summary>
    public T GetJsOneArg<T>(IntPtr es, int paramIndex, T dftVal)
    {
      // An out-of-range index returns dftVal without touching the argument list.
      if (paramIndex < 0 || paramIndex >= MBApi.jsArgCount(es))
        return dftVal;
      T result = dftVal;

      try
      {
        // If the converted value cannot be cast to T, the exception is swallowed and dftVal is
        // kept.
        result = (T)ToNetValue(MBApi.jsArg(es, paramIndex), false);
      }
      catch (Exception)
      { }

      return result;
    }

    [MethodTips("(callback: str); 返回系统所有JS函数说明.")]
    public long Help(IntPtr jsExecState, IntPtr param)
    {
      // With no argument, the callback name falls back to alert.
      string callback = GetJsOneArg(jsExecState, 0, "alert");
      CallJsFunc(callback, JsonConvert.SerializeObject(jsFunDescMap));
      return 0;
    }


  }



}
