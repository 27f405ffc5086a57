// Stand-in for the Unity engine (namespaces UnityEngine and UnityEngine.SceneManagement): the members that
// the plug-in, the other stand-ins and the example call, doing their plain work with no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
namespace UnityEngine
{
public enum HideFlags{None=0,HideAndDontSave=61}
public enum FilterMode{Point,Bilinear}
public enum TextureWrapMode{Repeat,Clamp}
public enum TextureFormat{RGBA32=4}
public enum SpriteMeshType{FullRect,Tight}
public enum FontStyle{Normal}
public class Object
{
    // Every live object, for Resources.FindObjectsOfTypeAll; Destroy takes it out.
    internal static readonly List<Object> Live=new List<Object>();
    private bool destroyed;
    public virtual string name{get;set;}="";
    public HideFlags hideFlags;
    public Object(){Live.Add(this);}
    public static void Destroy(Object obj)
    {
        if(obj==null)return;
        obj.destroyed=true;Live.Remove(obj);obj.OnDestroyed();
    }
    internal virtual void OnDestroyed(){}
    // As in Unity, a destroyed object compares equal to null.
    public static bool operator==(Object a,Object b)
    {bool aNull=(object)a==null||a.destroyed,bNull=(object)b==null||b.destroyed;return aNull||bNull?aNull&&bNull:ReferenceEquals(a,b);}
    public static bool operator!=(Object a,Object b){return !(a==b);}
}
public static class Resources
{public static T[] FindObjectsOfTypeAll<T>() where T:Object{return Object.Live.OfType<T>().ToArray();}}
public sealed class GameObject:Object
{
    internal readonly List<Component> components=new List<Component>();
    public readonly Transform transform;
    public bool activeSelf=true;
    public GameObject(string name){this.name=name;transform=AddComponent<Transform>();}
    public void SetActive(bool value){activeSelf=value;}
    public T AddComponent<T>() where T:Component{return (T)AddComponent(typeof(T));}
    public Component AddComponent(Type type)
    {
        Component component=(Component)Activator.CreateInstance(type);component.gameObject=this;components.Add(component);
        // Unity sends Awake and OnEnable as the component is added.
        MonoBehaviour behaviour=component as MonoBehaviour;
        if(behaviour!=null){behaviour.Send("Awake");behaviour.Send("OnEnable");}
        return component;
    }
    internal override void OnDestroyed(){foreach(Component component in components.ToArray())Destroy(component);}
}
public class Component:Object
{
    public GameObject gameObject{get;internal set;}
    public Transform transform{get{return gameObject.transform;}}
    public override string name{get{return gameObject.name;}set{gameObject.name=value;}}
    internal override void OnDestroyed(){gameObject.components.Remove(this);}
}
public sealed class Transform:Component{public Transform parent;}
public class Behaviour:Component{public bool enabled=true;}
public class MonoBehaviour:Behaviour
{
    // Coroutines that yielded, each with the behaviour that runs it.
    private static readonly List<KeyValuePair<MonoBehaviour,IEnumerator>> Routines=new List<KeyValuePair<MonoBehaviour,IEnumerator>>();
    private bool started;
    internal object Send(string message)
    {
        MethodInfo method=GetType().GetMethod(message,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,Type.EmptyTypes,null);
        return method==null?null:method.Invoke(this,null);
    }
    internal override void OnDestroyed(){base.OnDestroyed();Send("OnDestroy");}
    /// <summary>
    /// Stand-in only, the host's call: one frame. New behaviours get Start (an IEnumerator Start runs as a
    /// coroutine), coroutines that yielded resume, then every enabled behaviour gets LateUpdate.
    /// </summary>
    public static void RunFrame()
    {
        List<KeyValuePair<MonoBehaviour,IEnumerator>> waiting=new List<KeyValuePair<MonoBehaviour,IEnumerator>>(Routines);Routines.Clear();
        foreach(MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
        if(!behaviour.started&&behaviour.enabled)
        {behaviour.started=true;IEnumerator routine=behaviour.Send("Start") as IEnumerator;if(routine!=null)Step(behaviour,routine);}
        foreach(KeyValuePair<MonoBehaviour,IEnumerator> pair in waiting)Step(pair.Key,pair.Value);
        foreach(MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())if(behaviour.enabled)behaviour.Send("LateUpdate");
    }
    private static void Step(MonoBehaviour owner,IEnumerator routine)
    {if(owner!=null&&routine.MoveNext())Routines.Add(new KeyValuePair<MonoBehaviour,IEnumerator>(owner,routine));}
}
public class ScriptableObject:Object{public static T CreateInstance<T>() where T:ScriptableObject,new(){return new T();}}
public class Texture:Object{public int width;public int height;public FilterMode filterMode=FilterMode.Bilinear;public TextureWrapMode wrapMode;}
public sealed class Texture2D:Texture
{
    public Texture2D(int width,int height,TextureFormat textureFormat,bool mipChain){this.width=width;this.height=height;}
    // With no decoder here, an image gives only its size, read from a PNG's header; other data is refused.
    public bool LoadImage(byte[] data,bool markNonReadable)
    {
        byte[] signature={137,80,78,71,13,10,26,10};
        if(data==null||data.Length<24||!data.Take(8).SequenceEqual(signature))return false;
        width=BigEndian(data,16);height=BigEndian(data,20);return true;
    }
    private static int BigEndian(byte[] data,int offset){return data[offset]<<24|data[offset+1]<<16|data[offset+2]<<8|data[offset+3];}
}
public sealed class Sprite:Object
{
    public Texture2D texture{get;private set;}
    public static Sprite Create(Texture2D texture,Rect rect,Vector2 pivot,float pixelsPerUnit=100,uint extrude=0,SpriteMeshType meshType=SpriteMeshType.Tight)
    {return new Sprite{texture=texture};}
}
public sealed class SpriteRenderer:Component{public Sprite sprite;public bool enabled=true;}
public struct Rect
{
    public float x,y,width,height;
    public Rect(float x,float y,float width,float height){this.x=x;this.y=y;this.width=width;this.height=height;}
}
public struct Vector2
{
    public float x,y;
    public Vector2(float x,float y){this.x=x;this.y=y;}
    public static bool operator==(Vector2 a,Vector2 b){return a.x==b.x&&a.y==b.y;}
    public static bool operator!=(Vector2 a,Vector2 b){return !(a==b);}
}
public sealed class Material:Object{public Texture mainTexture;public Shader shader;}
public sealed class Shader:Object
{
    public bool isSupported;
    // The engine's built-in shaders, all supported.
    private static readonly Shader[] BuiltIn={new Shader{name="GUI/Text Shader",isSupported=true,hideFlags=HideFlags.HideAndDontSave}};
    public static Shader Find(string name){return Array.Find(BuiltIn,shader=>shader.name==name);}
}
public struct CharacterInfo{public int advance,minX,maxX,minY,maxY;public Vector2 uvBottomLeft,uvTopRight;}
public sealed class Font:Object
{
    private const int Columns=16,Cell=32;
    public static event Action<Font> textureRebuilt;
    public Material material=new Material{mainTexture=new Texture2D(Columns*Cell,Cell,TextureFormat.RGBA32,false)};
    public bool dynamic;
    public int fontSize;
    public string[] fontNames;
    // The code points the font file covers, as first and last of each range, and the characters in its atlas.
    internal readonly List<int[]> ranges=new List<int[]>();
    private readonly List<char> atlas=new List<char>();
    public void RequestCharactersInTexture(string characters,int size,FontStyle style)
    {
        int count=atlas.Count;
        foreach(char c in characters)if(!atlas.Contains(c)&&ranges.Exists(r=>c>=r[0]&&c<=r[1]))atlas.Add(c);
        if(atlas.Count==count)return;
        // New characters make the atlas be rebuilt as a new texture.
        material.mainTexture=new Texture2D(Columns*Cell,(atlas.Count+Columns-1)/Columns*Cell,TextureFormat.RGBA32,false);
        if(textureRebuilt!=null)textureRebuilt(this);
    }
    public bool GetCharacterInfo(char ch,out CharacterInfo info,int size,FontStyle style)
    {
        int slot=atlas.IndexOf(ch),rows=(atlas.Count+Columns-1)/Columns;info=new CharacterInfo();
        if(slot<0)return false;
        info.advance=size;info.maxX=size;info.maxY=size;
        info.uvBottomLeft=new Vector2((float)(slot%Columns)/Columns,(float)(slot/Columns)/rows);
        info.uvTopRight=new Vector2((float)(slot%Columns+1)/Columns,(float)(slot/Columns+1)/rows);
        return true;
    }
}
public class GUIStyle{public Font font;}
public sealed class AssetBundle:Object
{
    private readonly Dictionary<string,Object> assets=new Dictionary<string,Object>();
    /// <summary>
    /// The stand-in's plain bundle format: UTF-8 text, one asset a line: path, tab, type, then tab-separated
    /// name=value fields. A Font has fontNames, fontSize, dynamic and glyphs (hex ranges such as 4E00-9FFF).
    /// </summary>
    public static AssetBundle LoadFromMemory(byte[] binary)
    {
        AssetBundle bundle=new AssetBundle();
        try
        {
            foreach(string line in Encoding.UTF8.GetString(binary).Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f=line.TrimEnd('\r').Split('\t');
                if(f[1]!="Font")throw new FormatException("Unknown asset type "+f[1]);
                Dictionary<string,string> fields=f.Skip(2).ToDictionary(s=>s.Substring(0,s.IndexOf('=')),s=>s.Substring(s.IndexOf('=')+1));
                Font font=new Font{name=Path.GetFileNameWithoutExtension(f[0]),fontNames=fields["fontNames"].Split(','),fontSize=Int32.Parse(fields["fontSize"]),dynamic=Boolean.Parse(fields["dynamic"])};
                foreach(string range in fields["glyphs"].Split(','))
                font.ranges.Add(range.Split('-').Select(hex=>Convert.ToInt32(hex,16)).ToArray());
                bundle.assets[f[0]]=font;
            }
            if(bundle.assets.Count>0)return bundle;
        }
        // Bytes that do not parse as such a bundle give null.
        catch(Exception){}
        bundle.Unload(true);return null;
    }
    public T LoadAsset<T>(string name) where T:Object{Object asset;return assets.TryGetValue(name,out asset)?asset as T:null;}
    public void Unload(bool unloadAllLoadedObjects){if(unloadAllLoadedObjects)foreach(Object asset in assets.Values)Destroy(asset);Destroy(this);}
}
}
namespace UnityEngine.SceneManagement
{
public struct Scene{public string name;}
public enum LoadSceneMode{Single}
public static class SceneManager
{
    public static event Action<Scene,LoadSceneMode> sceneLoaded;
    public static event Action<Scene,Scene> activeSceneChanged;
    private static Scene active;
    public static Scene GetActiveScene(){return active;}
    // The host's call: the scene becomes the active one and both events are raised.
    public static void LoadScene(string sceneName)
    {
        Scene previous=active;active=new Scene{name=sceneName};
        if(sceneLoaded!=null)sceneLoaded(active,LoadSceneMode.Single);
        if(activeSceneChanged!=null)activeSceneChanged(previous,active);
    }
}
}
