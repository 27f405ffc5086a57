// Stand-in for the BepInEx plug-in loader (namespaces BepInEx, BepInEx.Logging, BepInEx.Configuration and
// BepInEx.Bootstrap): the plug-in attributes, the plug-in base class with its logger, and the loader.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx
{
[AttributeUsage(AttributeTargets.Class)]public sealed class BepInPlugin:Attribute
{
    public string Name{get;private set;}
    public BepInPlugin(string GUID,string Name,string Version){this.Name=Name;}
}
// The process the plug-in is made for; this loader runs in the example's process and loads it there.
[AttributeUsage(AttributeTargets.Class,AllowMultiple=true)]public sealed class BepInProcess:Attribute{public BepInProcess(string ProcessName){}}
public class BaseUnityPlugin:MonoBehaviour
{
    protected ManualLogSource Logger{get;private set;}
    protected BaseUnityPlugin(){Logger=new ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(),typeof(BepInPlugin))).Name);}
}
}
namespace BepInEx.Logging
{
public sealed class ManualLogSource
{
    private readonly string sourceName;
    public ManualLogSource(string sourceName){this.sourceName=sourceName;}
    public void LogInfo(object data){Log("Info   ",data);}
    public void LogWarning(object data){Log("Warning",data);}
    public void LogError(object data){Log("Error  ",data);}
    private void Log(string level,object data){Console.WriteLine("["+level+":"+sourceName+"] "+data);}
}
}
namespace BepInEx.Configuration
{
// The plug-in imports this namespace and uses none of its types.
public sealed class ConfigFile{}
}
namespace BepInEx.Bootstrap
{
public static class Chainloader
{
    public static GameObject ManagerObject;
    // Every [BepInPlugin] class of the plug-in assembly becomes a component of the manager object.
    public static void LoadPlugins(Assembly assembly)
    {
        if(ManagerObject==null)ManagerObject=new GameObject("BepInEx_Manager");
        foreach(Type type in assembly.GetTypes())
        if(typeof(BaseUnityPlugin).IsAssignableFrom(type)&&type.IsDefined(typeof(BepInPlugin),false))ManagerObject.AddComponent(type);
    }
}
}
