/*
 * Replaces the game's English text, fonts and some textures with Chinese at runtime, using Harmony
 * patches on AC framework and Unity UI methods. Awake loads a gzipped tab-separated catalog into
 * static tables: line-ID translations, context-keyed selectors and per-method string literals. It
 * then loads an embedded dynamic font, and only if that succeeds does it decode the embedded PNG
 * textures and install the patches. Each patch looks text up through TryLine or the Context table,
 * switches to the font when the result holds CJK characters, and forces language-index arguments
 * to 1. Scene events and a few LateUpdate passes swap sprites, and Start runs a lookup self-test
 * once the runtime language object exists.
 */
using AC;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace IFFGZH
{
/// <summary>
/// The plugin id is also the Harmony id used in Awake, so OnDestroy's UnpatchAll removes only the
/// patches installed here.
/// </summary>
[BepInProcess("IFFG.exe")][BepInPlugin("community.iffg.zh.prototype","I Fell From Grace Chinese Localization","1.0.0")]
public sealed class FullPlugin:BaseUnityPlugin
{
    private const string FontBundleResourceName="IFFGZH.fusion-pixel.fontbundle";
    private const string FontAssetName="assets/iffgzh/fusion-pixel.ttf";
    /// <summary>
    /// Embedded textures are found by this prefix and suffix, and the text between them becomes the
    /// lookup key: a resource "IFFGZH.tex.loading_1.png" is stored under "loading_1" and matched
    /// against in-game texture and sprite names.
    /// </summary>
    private const string TextureResourcePrefix="IFFGZH.tex.";
    private const string TextureResourceSuffix=".png";
    /// <summary>
    /// Collects every translated string while the catalog loads, then is reduced to one copy of
    /// each non-whitespace character so ValidateFontGlyphs can request them all in the font atlas.
    /// </summary>
    private static readonly StringBuilder CatalogCharacters=new StringBuilder();
    /// <summary>
    /// Keyed by line ID; each entry holds the translated text and every accepted English source for
    /// that ID, already normalized by Canon.
    /// </summary>
    private static readonly Dictionary<int,Line> Lines=new Dictionary<int,Line>();
    /// <summary>
    /// Translations for text matched by context instead of line ID: the key is a record kind letter
    /// plus identifying fields joined by Key, and the value is the translation.
    /// </summary>
    private static readonly Dictionary<string,string> Context=new Dictionary<string,string>();
    private static readonly List<Literal> Literals=new List<Literal>();
    /// <summary>
    /// Line-ID/source pairs already warned about, so each mismatch is logged once.
    /// </summary>
    private static readonly HashSet<string> Misses=new HashSet<string>();
    /// <summary>
    /// Line IDs already translated; only the first 24 distinct hits are logged.
    /// </summary>
    private static readonly HashSet<int> Hits=new HashSet<int>();
    /// <summary>
    /// Null until the font has loaded and validated, and again after OnDestroy; nearly every patch
    /// checks it and leaves the game's behavior alone while it is null.
    /// </summary>
    private static Font ChineseFont;
    private static ManualLogSource Log;
    private static bool FontAtlasLogged;
    private static readonly Dictionary<string,Texture2D> LocalizedTextures=new Dictionary<string,Texture2D>(StringComparer.Ordinal);
    private static readonly Dictionary<string,Sprite> LocalizedSprites=new Dictionary<string,Sprite>(StringComparer.Ordinal);
    /// <summary>
    /// Loading-slideshow renderers found by scene passes; LateUpdate re-checks each one every
    /// frame.
    /// </summary>
    private static readonly List<SpriteRenderer> ActiveLoadingRenderers=new List<SpriteRenderer>();
    private static readonly HashSet<string> TextureLogs=new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Only textures with these names also get Sprite wrappers; every other texture is used only to
    /// replace Texture references.
    /// </summary>
    private static readonly string[] SpriteBackedNames=new string[] {
        "ControlScheme","LoadingInstructions",
        "loading_1","loading_2","loading_3","loading_4",
        "loading_5","loading_6","loading_7","loading_8"
    };
    private AssetBundle fontBundle;
    private Harmony harmony;
    /// <summary>
    /// Per-thread nesting counter raised by EnterDisplay and restored by LeaveDisplay;
    /// VariablePostfix translates only while it is above zero, that is, inside one of the scoped
    /// display methods.
    /// </summary>
    [ThreadStatic]private static int DisplayDepth;
    /// <summary>
    /// Set during the Start self-test so the lookups it triggers do not fill the hit log.
    /// </summary>
    private static bool InSelfTest;
    private int hiddenControls;
    /// <summary>
    /// One "L" catalog record.
    /// </summary>
    private sealed class Line
    {
        public string UnitId;
        public string Text;
        public HashSet<string> Sources=new HashSet<string>();
    }
    /// <summary>
    /// One "M" catalog record: a string constant in a named method and its replacement.
    /// </summary>
    private sealed class Literal
    {
        public string Type;
        public string Method;
        public string Source;
        public string Text;
    }
    /// <summary>
    /// Order matters: the catalog loads first because font validation requests every catalog
    /// character, and when the font fails Awake returns before any texture is loaded or any method
    /// is patched.
    /// </summary>
    private void Awake()
    {
        Log=Logger;
        LoadCatalog();
        LoadBundledChineseFont();
        if(ChineseFont==null)return;
        LoadLocalizedTextures();
        harmony=new Harmony("community.iffg.zh.prototype");
        // GetTranslation and TranslateLabel are prefixed so lookups by line ID can skip the game's
        // own translation entirely.
        Hook(typeof(RuntimeLanguages),"GetTranslation","TranslationPrefix");
        Hook(typeof(MenuElement),"TranslateLabel","ElementPrefix");
        // set_text, set_font and OnEnable together catch a UI Text whether its text is assigned,
        // its font is reset, or it is first shown.
        Hook(typeof(Text),"set_text","TextPrefix");
        Hook(typeof(Text),"set_font","FontPrefix");
        Hook(typeof(Text),"OnEnable",null,"TextEnabled");
        Hook(typeof(InvItem),"GetLabel",null,"InventoryPostfix");
        Hook(typeof(RuntimeInventory),"GetLabel",null,"RuntimeInventoryPostfix");
        Hook(typeof(GVar),"GetValue",null,"VariablePostfix");
        Hook(typeof(Menu),"Recalculate","MenuPrefix");
        Hook(typeof(Menu),"LoadUnityUI",null,"MenuLoaded");
        // The overload is chosen by exact parameter types because DialogPrefix reads the string at
        // index 1 and the int at index 3 of this signature.
        harmony.Patch(AccessTools.Method(typeof(Dialog),"StartDialog",new[]{typeof(AC.Char),typeof(string),typeof(bool),typeof(int),typeof(bool)}),new HarmonyMethod(Method("DialogPrefix")));
        // GetFullLabel gets no prefix or postfix, only a transpiler that redirects its GetName
        // calls.
        harmony.Patch(AccessTools.Method(typeof(Hotspot),"GetFullLabel"),null,null,new HarmonyMethod(Method("HotspotLabelTranspiler")));
        // The two arrays are paired by index (AC.Char with GetName, InvVar with GetDisplayValue,
        // and so on), so they must keep the same length and order.
        Type[] renderingTypes=new[]{typeof(AC.Char),typeof(InvVar),typeof(CursorManager),typeof(MenuButton),typeof(MenuCrafting),typeof(MenuJournal),typeof(MenuToggle),typeof(RuntimeInventory)};
        string[] renderingNames=new[]{"GetName","GetDisplayValue","GetLabelFromID","GetHotspotLabel","GetLabel","TranslatePage","PreDisplay","GetHotspotPrefixLabel"};
        for(int i=0;i<renderingTypes.Length;i++)
        Hook(renderingTypes[i],renderingNames[i],"RenderingArguments");
        Hook(typeof(MenuToggle),"GetLabel","RenderingArguments");
        // Each scoped method runs inside EnterDisplay/LeaveDisplay; only StartSpeech also has its
        // GetLanguage calls rewritten.
        Scope(typeof(ActionSpeech),"StartSpeech",true);
        Scope(typeof(MenuLabel),"PreDisplay",false);
        Scope(typeof(MenuLabel),"GetLabel",false);
        Scope(typeof(Conversation),"GetOptionName",false);
        // Every MenuElement subtype's instance Display method taking a GUIStyle first has the
        // style's font swapped for the call, and the finalizer restores it even when the method
        // throws.
        foreach(Type type in typeof(MenuElement).Assembly.GetTypes())
        if(typeof(MenuElement).IsAssignableFrom(type))
        foreach(MethodInfo method in type.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic))
        {
            ParameterInfo[] p=method.GetParameters();
            if(method.Name=="Display"&&p.Length>0&&p[0].ParameterType==typeof(GUIStyle))
            harmony.Patch(method,new HarmonyMethod(Method("StylePrefix")),null,null,new HarmonyMethod(Method("StyleFinalizer")));
        }
        // LiteralTranspiler replaces all of a method's literals in one pass, so each Type.Method
        // pair is patched only once.
        HashSet<string> done=new HashSet<string>();
        foreach(Literal literal in Literals)
        {
            string key=literal.Type+"."+literal.Method;
            if(!done.Add(key))continue;
            harmony.Patch(AccessTools.Method(AccessTools.TypeByName(literal.Type),literal.Method),null,null,new HarmonyMethod(Method("LiteralTranspiler")));
        }
        Logger.LogInfo("Full text ready: "+Lines.Count+" lineIDs; "+Context.Count+" context selectors; "+Literals.Count+" method literals; obsolete speech clones=6310 excluded; runtime patch v5 (localized textures scene fix); language preference preserved.");
    }
    /// <summary>
    /// Looks up patch methods by name among this class's private static methods; a misspelled name
    /// yields null.
    /// </summary>
    private static MethodInfo Method(string name){return typeof(FullPlugin).GetMethod(name,BindingFlags.Static|BindingFlags.NonPublic);}
    /// <summary>
    /// A missing target throws MissingMethodException, which leaves Awake and stops the remaining
    /// patches from being installed.
    /// </summary>
    private void Hook(Type type,string name,string prefix,string postfix=null)
    {
        MethodInfo m=AccessTools.Method(type,name)??throw new MissingMethodException(type.FullName,name);
        harmony.Patch(m,prefix==null?null:new HarmonyMethod(Method(prefix)),postfix==null?null:new HarmonyMethod(Method(postfix)));
    }
    private void Scope(Type type,string name,bool language)
    {harmony.Patch(AccessTools.Method(type,name),new HarmonyMethod(Method("EnterDisplay")),null,language?new HarmonyMethod(Method("SpeechLanguageTranspiler")):null,new HarmonyMethod(Method("LeaveDisplay")));}
    /// <summary>
    /// Every catalog field after the first is Base64 of UTF-8, so tabs and newlines inside text
    /// cannot break the tab-separated format.
    /// </summary>
    private static string Decode(string value)
    {return Encoding.UTF8.GetString(Convert.FromBase64String(value));}
    /// <summary>
    /// "a\r\nb" and "a\rb" both become "a\nb", and null becomes empty, so sources compare equal
    /// regardless of line endings.
    /// </summary>
    private static string Canon(string text)
    {return (text??"").Replace("\r\n","\n").Replace("\r","\n");}
    /// <summary>
    /// Joins with U+001F, which keeps fields ("A","BC") distinct from ("AB","C").
    /// </summary>
    private static string Key(params string[] values)
    {return String.Join("\x1F",values);}
    /// <summary>
    /// Record layouts after decoding: L = unit id, line ID, text, then any number of sources; M =
    /// type at index 2, method at 3, source at 5, text at 6; any other kind letter = a label at
    /// index 1 used only in errors, key fields, then the translation as the last field.
    /// </summary>
    private void LoadCatalog()
    {using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("IFFGZH.runtime.tsv.gz"))
    using(GZipStream gzip=new GZipStream(resource,CompressionMode.Decompress))
    using(StreamReader reader=new StreamReader(gzip,Encoding.UTF8))
    for(string raw;(raw=reader.ReadLine())!=null;)
    {
        // Blank lines and lines starting with '#' are skipped.
        if(raw.Length==0||raw[0]=='#')continue;
        string[] f=raw.Split('\t');
        for(int i=1;i<f.Length;i++)f[i]=Decode(f[i]);
        if(f[0]=="L")
        {
            Line line=new Line {UnitId=f[1],Text=f[3]};
            for(int i=4;i<f.Length;i++)line.Sources.Add(Canon(f[i]));
            // The line ID is parsed after Base64 decoding, and Dictionary.Add throws on a repeated
            // ID, stopping the load.
            Lines.Add(Int32.Parse(f[2]),line);CatalogCharacters.Append(f[3]);
        }
        else if(f[0]=="M")
        {Literals.Add(new Literal{Type=f[2],Method=f[3],Source=f[5],Text=f[6]});CatalogCharacters.Append(f[6]);}
        else
        {
            List<string> values=new List<string>();values.Add(f[0]);
            for(int i=2;i<f.Length-1;i++)values.Add(f[i]);
            string key=Key(values.ToArray());
            // A repeated context key is accepted only when it carries the same translation; a
            // different one throws with the record's label.
            string existing;if(Context.TryGetValue(key,out existing)&&existing!=f[f.Length-1])throw new InvalidOperationException("Conflicting context "+f[1]);
            Context[key]=f[f.Length-1];CatalogCharacters.Append(f[f.Length-1]);
        }
    }
    // Deduplicates characters, e.g. "你好你" becomes "你好"; whitespace is dropped because it needs no
    // glyph.
    HashSet<char> unique=new HashSet<char>(CatalogCharacters.ToString());
    CatalogCharacters.Length=0;
    foreach(char c in unique)if(!char.IsWhiteSpace(c))CatalogCharacters.Append(c);
    }
    /// <summary>
    /// translated starts as source so callers can use it unchanged on a miss. A hit needs either a
    /// source equal to the translation itself or a normalized source listed for that ID; an unknown
    /// ID returns false without logging.
    /// </summary>
    private static bool TryLine(int id,string source,out string translated)
    {
        translated=source;if(ChineseFont==null)return false;
        Line line;if(!Lines.TryGetValue(id,out line))return false;
        if(source==line.Text||line.Sources.Contains(Canon(source))){translated=line.Text;
            if(!InSelfTest&&Hits.Add(id)&&Hits.Count<=24)Log.LogInfo("Context translation hit: lineID="+id+"; unit="+line.UnitId);
            return true;
        }
        // Text that already contains Chinese is not warned about, since it was translated before
        // reaching this lookup.
        if(!ContainsChinese(source)&&Misses.Add(id+"|"+source))Log.LogWarning("Line source guard mismatch: lineID="+id+"; source="+source);
        return false;
    }
    /// <summary>
    /// __0 is the source, __1 the line ID, __2 the language. On a hit the original is skipped and
    /// __result is returned; on a miss with the font loaded, __2 is replaced by
    /// Options.GetLanguage() before the original runs.
    /// </summary>
    private static bool TranslationPrefix(string __0,int __1,ref int __2,ref string __result)
    {string t;if(TryLine(__1,__0,out t)){__result=t;return false;}if(ChineseFont!=null)__2=Options.GetLanguage();return true;}
    /// <summary>
    /// Tries the element's line ID first, then an "E" context key of element type full name, title,
    /// numeric ID and source text.
    /// </summary>
    private static bool ElementPrefix(MenuElement __instance,string __0,ref string __result)
    {if(ChineseFont==null)return true;string t;
        if(!TryLine(__instance.lineID,__0,out t)
            &&!Context.TryGetValue(Key("E",__instance.GetType().FullName,__instance.title,__instance.ID.ToString(),__0),out t))return true;
        __result=t;return false;
    }
    /// <summary>
    /// Any int parameter whose name contains "language" in any case is set to 1 before the original
    /// runs; a parameter named languageNumber would match, for example.
    /// </summary>
    private static void RenderingArguments(MethodBase __originalMethod,object[] __args)
    {if(ChineseFont==null)return;ParameterInfo[] p=__originalMethod.GetParameters();
        for(int i=0;i<p.Length;i++)if(p[i].ParameterType==typeof(int)&&p[i].Name.ToLowerInvariant().Contains("language"))__args[i]=1;
    }
    /// <summary>
    /// The language-0 name is the English source checked against the hotspot's display line ID; on
    /// a miss the game's own name for a positive language is used, else the language-0 name.
    /// </summary>
    private static string GetLocalizedHotspotName(Hotspot hotspot,int language)
    {string fallback=hotspot.GetName(0);string translated;if(TryLine(hotspot.displayLineID,fallback,out translated))return translated;return language>0?hotspot.GetName(language):fallback;}
    /// <summary>
    /// Stands in for Options.GetLanguage inside StartSpeech: 1 while the font is loaded, otherwise
    /// the player's setting.
    /// </summary>
    private static int RenderingLanguage()
    {return ChineseFont==null?Options.GetLanguage():1;}
    private static IEnumerable<CodeInstruction> HotspotLabelTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getName=AccessTools.Method(typeof(Hotspot),"GetName",new[]{typeof(int)});
        MethodInfo localized=Method("GetLocalizedHotspotName");
        foreach(CodeInstruction instruction in instructions)
        {
            // The instance hotspot and int argument already on the stack become the static
            // method's two parameters, so the stack is unchanged; the opcode becomes Call because
            // the target is static.
            if(instruction.Calls(getName)){instruction.opcode=OpCodes.Call;instruction.operand=localized;}
            yield return instruction;
        }
    }
    private static IEnumerable<CodeInstruction> SpeechLanguageTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getLanguage=AccessTools.Method(typeof(Options),"GetLanguage");
        foreach(CodeInstruction instruction in instructions)
        {
            // Only the call target changes; the existing opcode is kept.
            if(instruction.Calls(getLanguage))instruction.operand=Method("RenderingLanguage");
            yield return instruction;
        }
    }
    /// <summary>
    /// Compares each ldstr against every literal record naming this method; if several records
    /// share one source string, the last one in catalog order wins.
    /// </summary>
    private static IEnumerable<CodeInstruction> LiteralTranspiler(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod)
    {
        foreach(CodeInstruction instruction in instructions)
        {
            if(instruction.opcode==OpCodes.Ldstr)
            foreach(Literal literal in Literals)
            if(__originalMethod.DeclaringType.FullName==literal.Type&&__originalMethod.Name==literal.Method&&(string)instruction.operand==literal.Source)
                instruction.operand=literal.Text;
            yield return instruction;
        }
    }
    /// <summary>
    /// Replaces the speech text before StartDialog runs, using the int at parameter index 3 as the
    /// line ID.
    /// </summary>
    private static void DialogPrefix(ref string __1,int __3)
    {string t;if(TryLine(__3,__1,out t))__1=t;}
    /// <summary>
    /// The saved depth is restored instead of decremented, so an exception inside the scoped method
    /// cannot leave the counter off by one.
    /// </summary>
    private static void EnterDisplay(out int __state){__state=DisplayDepth;DisplayDepth++;}
    private static Exception LeaveDisplay(Exception __exception,int __state){DisplayDepth=__state;return __exception;}
    private static void InventoryPostfix(InvItem __instance,ref string __result){TranslateItem(__instance,ref __result);}
    private static void RuntimeInventoryPostfix(InvItem __0,ref string __result){TranslateItem(__0,ref __result);}
    /// <summary>
    /// Text already containing Chinese is left alone. Mode is "altLabel" only when a non-empty
    /// altLabel equals the value; the "I" context key is tried first, then the item's line ID.
    /// </summary>
    private static void TranslateItem(InvItem item,ref string value)
    {if(item==null||ChineseFont==null||ContainsChinese(value))return;string t;
        string mode=!String.IsNullOrEmpty(item.altLabel)&&value==item.altLabel?"altLabel":"label";
        if(Context.TryGetValue(Key("I",item.id.ToString(),item.lineID.ToString(),mode,value),out t)
            ||TryLine(item.lineID,value,out t))value=t;
    }
    /// <summary>
    /// Translates only inside a display scope and only for the instance registered under this id;
    /// the key combines id, label, raw value and displayed text.
    /// </summary>
    private static void VariablePostfix(GVar __instance,ref string __result)
    {if(DisplayDepth==0||ChineseFont==null)return;
        if(!ReferenceEquals(GlobalVariables.GetVariable(__instance.id),__instance))return;
        string t;if(Context.TryGetValue(Key("V",__instance.id.ToString(),__instance.label,__instance.val.ToString(),__result),out t))__result=t;
    }
    /// <summary>
    /// Counts U+3400–U+9FFF (CJK ideographs) and U+3000–U+303F (CJK symbols and punctuation);
    /// fullwidth forms such as U+FF0C fall outside both ranges.
    /// </summary>
    private static bool ContainsChinese(string value)
    {if(value==null)return false;foreach(char c in value)if((c>='\u3400'&&c<='\u9FFF')||(c>='\u3000'&&c<='\u303F'))return true;return false;}
    /// <summary>
    /// Builds the root-to-leaf path with the 7-character "(Clone)" suffix removed, e.g.
    /// Canvas/Panel(Clone)/Label gives "Canvas/Panel/Label", so instantiated copies share one "U"
    /// key.
    /// </summary>
    private static string UiPath(Transform t)
    {List<string> p=new List<string>();while(t!=null){string n=t.name;if(n.EndsWith("(Clone)"))n=n.Substring(0,n.Length-7);p.Add(n);t=t.parent;}p.Reverse();return String.Join("/",p);}
    /// <summary>
    /// Rewrites value before the setter stores it, and switches the font only when the final text
    /// has Chinese, so English-only texts keep their own font.
    /// </summary>
    private static void TextPrefix(Text __instance,ref string value)
    {if(ChineseFont==null)return;string t;string key=Key("U",UiPath(__instance.transform),value);
        if(Context.TryGetValue(key,out t))value=t;
        if(ContainsChinese(value))__instance.font=ChineseFont;
    }
    /// <summary>
    /// Keeps the Chinese font when the game assigns a font to a Text already showing Chinese.
    /// </summary>
    private static void FontPrefix(Text __instance,ref Font __0)
    {if(ChineseFont!=null&&ContainsChinese(__instance.text))__0=ChineseFont;}
    /// <summary>
    /// Runs the same lookup on the current text and assigns only when it changed, since assigning
    /// goes through TextPrefix again.
    /// </summary>
    private static void TextEnabled(Text __instance)
    {if(ChineseFont==null)return;string value=__instance.text;TextPrefix(__instance,ref value);
        if(__instance.text!=value)__instance.text=value;
    }
    /// <summary>
    /// The original font travels in __state to StyleFinalizer.
    /// </summary>
    private static void StylePrefix(GUIStyle __0,out Font __state)
    {__state=__0==null?null:__0.font;if(__0!=null&&ChineseFont!=null)__0.font=ChineseFont;}
    private static Exception StyleFinalizer(GUIStyle __0,Font __state,Exception __exception)
    {if(__0!=null)__0.font=__state;return __exception;}
    private static void MenuPrefix(Menu __instance){ConfigureMenu(__instance,false);}
    private static void MenuLoaded(Menu __instance){ConfigureMenu(__instance,true);}
    /// <summary>
    /// Applies the font to every element and hides the DisableRhymes element only for the two
    /// listed line IDs. When ui is true it also deactivates the Unity toggle and relinks
    /// navigation; textures are applied in both cases.
    /// </summary>
    private static void ConfigureMenu(Menu menu,bool ui)
    {
        if(ChineseFont==null||menu.elements==null)return;
        foreach(MenuElement element in menu.elements)
        {
            if(element==null)continue;
            element.font=ChineseFont;
            if(element.title!="DisableRhymes")continue;
            if(element.lineID!=9074&&element.lineID!=9379)continue;
            element.isVisible=false;element.isClickable=false;
            MenuToggle toggle=element as MenuToggle;
            if(ui&&toggle!=null&&toggle.uiToggle!=null)toggle.uiToggle.gameObject.SetActive(false);
        }
        if(ui)RepairOptionsNavigation(menu);
        ApplyMenuTextures(menu);
    }
    /// <summary>
    /// Runs only for Unity UI menus titled Options or TitleOptions. It removes a hidden toggle from
    /// the up/down chain: if A's down is the toggle and the toggle's down is B, A's down becomes B
    /// and B's up becomes A.
    /// </summary>
    private static void RepairOptionsNavigation(Menu menu)
    {
        if((menu.title!="Options"&&menu.title!="TitleOptions")||!menu.IsUnityUI())return;
        foreach(MenuElement element in menu.elements)
        {
            MenuToggle toggle=element as MenuToggle;
            if(toggle==null||toggle.title!="DisableRhymes")continue;
            if(toggle.lineID!=9074&&toggle.lineID!=9379)continue;
            if(toggle.isVisible||toggle.uiToggle==null)continue;
            Navigation nav=toggle.uiToggle.navigation;
            // A neighbor is changed only when it points back at the toggle; Navigation is a
            // struct, so the modified copy must be assigned back.
            if(nav.selectOnUp!=null)
            {
                Navigation upperNav=nav.selectOnUp.navigation;
                if(upperNav.selectOnDown==toggle.uiToggle)
                {
                    upperNav.selectOnDown=nav.selectOnDown;
                    nav.selectOnUp.navigation=upperNav;
                }
            }
            if(nav.selectOnDown!=null)
            {
                Navigation lowerNav=nav.selectOnDown.navigation;
                if(lowerNav.selectOnUp==toggle.uiToggle)
                {
                    lowerNav.selectOnUp=nav.selectOnUp;
                    nav.selectOnDown.navigation=lowerNav;
                }
            }
        }
    }
    /// <summary>
    /// Undoes Awake's setup; clearing ChineseFont makes every remaining static helper behave as if
    /// the plugin were inactive.
    /// </summary>
    private void OnDestroy()
    {
        UnloadLocalizedTextures();
        Font.textureRebuilt-=OnFontTextureRebuilt;
        if(harmony!=null)harmony.UnpatchAll(harmony.Id);
        if(fontBundle!=null)fontBundle.Unload(true);
        ChineseFont=null;
    }
    /// <summary>
    /// Copies the embedded bundle into memory for AssetBundle.LoadFromMemory, then checks font,
    /// family name, material and atlas. Any exception lands in the catch, which leaves ChineseFont
    /// null so Awake stops.
    /// </summary>
    private void LoadBundledChineseFont()
    {
        try
        {
            using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream(FontBundleResourceName))
            {
                if(resource==null)throw new InvalidOperationException("Embedded pixel font bundle is missing.");
                using(MemoryStream memory=new MemoryStream())
                {
                    byte[] buffer=new byte[8192];
                    for(int count;(count=resource.Read(buffer,0,buffer.Length))>0;)memory.Write(buffer,0,count);
                    fontBundle=AssetBundle.LoadFromMemory(memory.ToArray());
                }
            }
            if(fontBundle==null)throw new InvalidOperationException("Unity could not load the embedded font bundle.");
            Font font=fontBundle.LoadAsset<Font>(FontAssetName);
            // Requires a dynamic font whose base size is 12 and whose single family name matches
            // exactly.
            if(font==null||!font.dynamic||font.fontSize!=12)
                throw new InvalidOperationException("Embedded font is not the expected native 12px dynamic font.");
            string[] names=font.fontNames;
            if(names==null||names.Length!=1||names[0]!="Fusion Pixel 12px Prop zh-Hans")
                throw new InvalidOperationException("Embedded font family metadata is missing or unexpected.");
            Material material=font.material;
            if(material==null||material.mainTexture==null)
                throw new InvalidOperationException("Embedded font material or native atlas reference is missing.");
            // An unsupported material shader is replaced with Unity's built-in text shader,
            // failing only if that is unavailable too.
            if(material.shader==null||!material.shader.isSupported)
            {
                Shader shader=Shader.Find("GUI/Text Shader");
                if(shader==null||!shader.isSupported)throw new InvalidOperationException("The built-in text shader is unavailable.");
                material.shader=shader;
            }
            // Every catalog character is checked at size 24 before the font is accepted.
            int validated=ValidateFontGlyphs(font,CatalogCharacters.ToString(),24);
            ApplyPixelFiltering(font);
            // HideAndDontSave includes DontUnloadUnusedAsset, so Unity's unused-asset cleanup
            // leaves the font in place across scene loads.
            font.hideFlags=HideFlags.HideAndDontSave;
            ChineseFont=font;
            // The atlas can be regenerated as new characters are requested, so point filtering is
            // reapplied on each rebuild.
            Font.textureRebuilt+=OnFontTextureRebuilt;
            Logger.LogInfo("Embedded pixel font ready: "+font.name+"; family="+names[0]+"; baseSize="+font.fontSize+"; glyphs="+validated+"; checkedSize=24; source=embedded-ttf; rendering=HintedRaster; filtering=Point");
        }
        catch(Exception ex)
        {
            Font.textureRebuilt-=OnFontTextureRebuilt;ChineseFont=null;
            if(fontBundle!=null){fontBundle.Unload(true);fontBundle=null;}
            Logger.LogError("Could not initialize the embedded pixel font; keeping English: "+ex);
        }
    }
    /// <summary>
    /// Requests all characters first, then needs each distinct non-whitespace one to have a
    /// positive advance, a non-empty box and distinct UV corners. It throws naming the code point,
    /// and returns the count of distinct characters checked.
    /// </summary>
    private static int ValidateFontGlyphs(Font font,string required,int size)
    {
        font.RequestCharactersInTexture(required,size,FontStyle.Normal);
        Texture texture=font.material.mainTexture;
        if(texture==null||texture.width<=0||texture.height<=0)
            throw new InvalidOperationException("Unity did not generate a usable font atlas.");
        HashSet<char> seen=new HashSet<char>();
        for(int i=0;i<required.Length;i++)
        {
            char c=required[i];
            if(char.IsWhiteSpace(c)||!seen.Add(c))continue;
            CharacterInfo glyph;
            if(!font.GetCharacterInfo(c,out glyph,size,FontStyle.Normal)||
                glyph.advance<=0||glyph.maxX<=glyph.minX||glyph.maxY<=glyph.minY||
                glyph.uvBottomLeft==glyph.uvTopRight)
                throw new InvalidOperationException("Embedded glyph is not renderable: U+"+((int)c).ToString("X4"));
        }
        return seen.Count;
    }
    /// <summary>
    /// Point filtering and clamping keep the pixel glyphs sharp; the atlas size is logged only on
    /// the first call with a non-empty texture.
    /// </summary>
    private static void ApplyPixelFiltering(Font font)
    {
        if(font==null||font.material==null||font.material.mainTexture==null)return;
        Texture texture=font.material.mainTexture;texture.filterMode=FilterMode.Point;texture.wrapMode=TextureWrapMode.Clamp;
        if(!FontAtlasLogged&&texture.width>0&&texture.height>0&&Log!=null)
        {FontAtlasLogged=true;Log.LogInfo("Native pixel font atlas: "+texture.width+"x"+texture.height+"; filter=Point");}
    }
    /// <summary>
    /// textureRebuilt fires for every font, so only this plugin's font is refiltered.
    /// </summary>
    private static void OnFontTextureRebuilt(Font font)
    {
        if(font==ChineseFont)ApplyPixelFiltering(font);
    }
    /// <summary>
    /// Decodes every matching embedded PNG, wraps the names listed in SpriteBackedNames as sprites,
    /// then subscribes to scene events and schedules four LateUpdate sprite passes.
    /// </summary>
    private void LoadLocalizedTextures()
    {
        LocalizedTextures.Clear();
        LocalizedSprites.Clear();
        ActiveLoadingRenderers.Clear();
        PendingSceneSpritePasses=0;
        Assembly assembly=Assembly.GetExecutingAssembly();
        foreach(string resourceName in assembly.GetManifestResourceNames())
        {
            if(!resourceName.StartsWith(TextureResourcePrefix,StringComparison.Ordinal)||
                !resourceName.EndsWith(TextureResourceSuffix,StringComparison.Ordinal))continue;
            string name=resourceName.Substring(TextureResourcePrefix.Length,
                resourceName.Length-TextureResourcePrefix.Length-TextureResourceSuffix.Length);
            byte[] bytes=ReadResourceBytes(assembly,resourceName);
            if(bytes==null||bytes.Length==0)continue;
            // The 2x2 starting size is replaced by LoadImage, so a result still 2 or less in
            // either dimension is treated as a failed decode; the true argument marks it
            // non-readable after upload.
            Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
            if(!texture.LoadImage(bytes,true)||texture.width<=2||texture.height<=2)
            {
                UnityEngine.Object.Destroy(texture);
                Logger.LogWarning("Failed to decode embedded localized texture: "+name);
                continue;
            }
            texture.name=name;texture.filterMode=FilterMode.Point;texture.wrapMode=TextureWrapMode.Clamp;
            texture.hideFlags=HideFlags.HideAndDontSave;
            LocalizedTextures[name]=texture;
        }
        for(int i=0;i<SpriteBackedNames.Length;i++)
        {
            string name=SpriteBackedNames[i];
            Texture2D texture;
            if(!LocalizedTextures.TryGetValue(name,out texture))continue;
            // Full-texture sprite with a centered pivot at 12 pixels per unit.
            Sprite sprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),
                new Vector2(0.5f,0.5f),12,0,SpriteMeshType.FullRect);
            sprite.name=name;sprite.hideFlags=HideFlags.HideAndDontSave;
            LocalizedSprites[name]=sprite;
        }
        SceneManager.sceneLoaded+=OnSceneLoaded;
        SceneManager.activeSceneChanged+=OnActiveSceneChanged;
        PendingSceneSpritePasses=4;
        Logger.LogInfo("Localized textures ready: textures="+LocalizedTextures.Count+"; sprites="+LocalizedSprites.Count+"; LoadingInstructions=hidden");
    }
    /// <summary>
    /// Returns null when the named resource is absent.
    /// </summary>
    private static byte[] ReadResourceBytes(Assembly assembly,string resourceName)
    {
        using(Stream resource=assembly.GetManifestResourceStream(resourceName))
        {
            if(resource==null)return null;
            using(MemoryStream memory=new MemoryStream())
            {
                byte[] buffer=new byte[8192];
                for(int count;(count=resource.Read(buffer,0,buffer.Length))>0;)memory.Write(buffer,0,count);
                return memory.ToArray();
            }
        }
    }
    /// <summary>
    /// Matches by name, skips a sprite that is already the replacement, and requires the same
    /// texture size as the current one so layout stays the same; the size check is skipped when the
    /// current sprite has no texture.
    /// </summary>
    internal static bool TryGetLocalizedSprite(Sprite current,out Sprite replacement)
    {
        replacement=null;
        if(current==null||LocalizedSprites.Count==0)return false;
        Sprite candidate;
        if(!LocalizedSprites.TryGetValue(current.name,out candidate))return false;
        if(ReferenceEquals(current,candidate))return false;
        if(current.texture!=null)
        {
            if(current.texture.width!=candidate.texture.width||current.texture.height!=candidate.texture.height)
                return false;
        }
        replacement=candidate;
        return true;
    }
    /// <summary>
    /// Same name, identity and size rules as TryGetLocalizedSprite, with the size always compared.
    /// </summary>
    private static bool TryGetLocalizedTexture(Texture current,out Texture2D replacement)
    {
        replacement=null;
        if(current==null||LocalizedTextures.Count==0)return false;
        Texture2D candidate;
        if(!LocalizedTextures.TryGetValue(current.name,out candidate))return false;
        if(ReferenceEquals(current,candidate))return false;
        if(current.width!=candidate.width||current.height!=candidate.height)return false;
        replacement=candidate;
        return true;
    }
    /// <summary>
    /// Covers the menu background, each element's background and highlight, and a MenuGraphic's
    /// texture.
    /// </summary>
    private static void ApplyMenuTextures(Menu menu)
    {
        if(menu==null||LocalizedTextures.Count==0)return;
        Texture2D texture;
        if(TryGetLocalizedTexture(menu.backgroundTexture,out texture))
        {
            menu.backgroundTexture=texture;
            LogTextureOnce("menu:"+menu.title+":"+texture.name);
        }
        if(menu.elements==null)return;
        for(int i=0;i<menu.elements.Count;i++)
        {
            MenuElement element=menu.elements[i];
            if(element==null)continue;
            if(TryGetLocalizedTexture(element.backgroundTexture,out texture))
            {
                element.backgroundTexture=texture;
                LogTextureOnce("element:"+menu.title+"/"+element.title+":"+texture.name);
            }
            if(TryGetLocalizedTexture(element.highlightTexture,out texture))
            {
                element.highlightTexture=texture;
                LogTextureOnce("highlight:"+menu.title+"/"+element.title+":"+texture.name);
            }
            MenuGraphic graphic=element as MenuGraphic;
            if(graphic!=null&&graphic.graphic!=null&&TryGetLocalizedTexture(graphic.graphic.texture,out texture))
            {
                graphic.graphic.texture=texture;
                LogTextureOnce("graphic:"+menu.title+"/"+element.title+":"+texture.name);
            }
        }
    }
    /// <summary>
    /// Each scene event resets the four follow-up passes and runs one pass at once.
    /// </summary>
    private static void OnSceneLoaded(Scene scene,LoadSceneMode mode)
    {
        PendingSceneSpritePasses=4;
        ApplySceneTexturesSafe(scene.name);
    }
    private static void OnActiveSceneChanged(Scene previousScene,Scene nextScene)
    {
        PendingSceneSpritePasses=4;
        ApplySceneTexturesSafe(nextScene.name);
    }
    /// <summary>
    /// Exceptions are logged here instead of propagating, so a failing pass cannot break the scene
    /// event or the Start coroutine.
    /// </summary>
    private static void ApplySceneTexturesSafe(string sceneLabel)
    {
        try
        {
            ApplyLoadedSprites(sceneLabel);
            foreach(Menu menu in Resources.FindObjectsOfTypeAll<Menu>())ApplyMenuTextures(menu);
        }
        catch(Exception ex)
        {
            if(Log!=null)Log.LogWarning("Scene texture pass warning ("+sceneLabel+"): "+ex);
        }
    }
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects. A LoadingInstructions renderer, matched
    /// by sprite or object name, is always disabled, and renderers on loading_* sprites or objects
    /// are tracked for LateUpdate.
    /// </summary>
    private static void ApplyLoadedSprites(string sceneLabel)
    {
        if(LocalizedSprites.Count==0)return;
        string tag=String.IsNullOrEmpty(sceneLabel)?"scene":"scene:"+sceneLabel;
        foreach(SpriteRenderer renderer in Resources.FindObjectsOfTypeAll<SpriteRenderer>())
        {
            if(renderer==null||renderer.gameObject==null)continue;
            // A renderer carrying any of the HideAndDontSave flag bits is skipped.
            if((renderer.hideFlags&HideFlags.HideAndDontSave)!=0)continue;
            Sprite currentSprite=renderer.sprite;
            string spriteName=currentSprite!=null?currentSprite.name:null;
            if(spriteName=="LoadingInstructions"||renderer.gameObject.name=="LoadingInstructions")
            {
                Sprite hiddenSprite;
                if(LocalizedSprites.TryGetValue("LoadingInstructions",out hiddenSprite)&&
                    !ReferenceEquals(renderer.sprite,hiddenSprite))
                    renderer.sprite=hiddenSprite;
                if(renderer.enabled)renderer.enabled=false;
                LogTextureOnce(tag+":LoadingInstructions(hidden)");
                continue;
            }
            Sprite replacement;
            if(TryGetLocalizedSprite(currentSprite,out replacement))
            {
                renderer.sprite=replacement;LogTextureOnce(tag+":"+replacement.name);
            }
            if((spriteName!=null&&spriteName.StartsWith("loading_",StringComparison.Ordinal))
                ||renderer.gameObject.name.StartsWith("loading_",StringComparison.Ordinal))
            {
                TrackLoadingRenderer(renderer);
            }
        }
        // For UI Images, a LoadingInstructions image is disabled only when its sprite was actually
        // replaced.
        foreach(Image image in Resources.FindObjectsOfTypeAll<Image>())
        {
            if(image==null||image.gameObject==null)continue;
            if((image.hideFlags&HideFlags.HideAndDontSave)!=0)continue;
            if(image.sprite==null)continue;
            string spriteName=image.sprite.name;
            Sprite replacement;
            if(TryGetLocalizedSprite(image.sprite,out replacement))
            {
                image.sprite=replacement;
                if(spriteName=="LoadingInstructions")image.enabled=false;
                LogTextureOnce("ui:"+sceneLabel+":"+replacement.name);
            }
        }
    }
    /// <summary>
    /// Deduplicates by reference with a linear scan before adding.
    /// </summary>
    private static void TrackLoadingRenderer(SpriteRenderer sr)
    {
        for(int i=0;i<ActiveLoadingRenderers.Count;i++)
            if(ReferenceEquals(ActiveLoadingRenderers[i],sr))return;
        ActiveLoadingRenderers.Add(sr);
    }
    /// <summary>
    /// Frames left in which LateUpdate reruns the scene sprite pass.
    /// </summary>
    private static int PendingSceneSpritePasses;
    /// <summary>
    /// LateUpdate runs after the frame's Update calls, so sprites the game assigns during Update
    /// are swapped before rendering.
    /// </summary>
    private void LateUpdate()
    {
        // A few frame passes catch scene-instantiated loading_* renderers.
        if(PendingSceneSpritePasses>0)
        {
            PendingSceneSpritePasses--;
            ApplyLoadedSprites(SceneManager.GetActiveScene().name);
        }
        // Keep active loading slideshow renderers on Chinese art.
        for(int i=ActiveLoadingRenderers.Count-1;i>=0;i--)
        {
            // Iterating backwards lets RemoveAt drop destroyed renderers, which compare equal to
            // null, without skipping an entry.
            SpriteRenderer sr=ActiveLoadingRenderers[i];
            if(sr==null){ActiveLoadingRenderers.RemoveAt(i);continue;}
            Sprite replacement;
            if(TryGetLocalizedSprite(sr.sprite,out replacement))sr.sprite=replacement;
        }
    }
    private static void LogTextureOnce(string tag)
    {
        if(Log!=null&&TextureLogs.Add(tag))Log.LogInfo("Localized texture applied: "+tag);
    }
    /// <summary>
    /// Sprites are destroyed before the textures they were created from.
    /// </summary>
    private static void UnloadLocalizedTextures()
    {
        SceneManager.sceneLoaded-=OnSceneLoaded;
        SceneManager.activeSceneChanged-=OnActiveSceneChanged;
        ActiveLoadingRenderers.Clear();
        PendingSceneSpritePasses=0;
        foreach(KeyValuePair<string,Sprite> pair in LocalizedSprites)
            if(pair.Value!=null)UnityEngine.Object.Destroy(pair.Value);
        LocalizedSprites.Clear();
        foreach(KeyValuePair<string,Texture2D> pair in LocalizedTextures)
            if(pair.Value!=null)UnityEngine.Object.Destroy(pair.Value);
        LocalizedTextures.Clear();
        TextureLogs.Clear();
    }
    /// <summary>
    /// Waits up to 600 frames for the runtime languages object, then reapplies text, scene textures
    /// and menu configuration. The self-test counts lookups through GetTranslation for every source
    /// in modes 0 and 1, and records how ActionSpeech.End resolves its skip target.
    /// </summary>
    private IEnumerator Start()
    {
        if(ChineseFont==null)yield break;
        // If the object is still null after 600 frames the menu pass still runs, and the check
        // below logs an error and skips the self-test.
        for(int i=0;i<600&&KickStarter.runtimeLanguages==null;i++)yield return null;
        foreach(Text t in Resources.FindObjectsOfTypeAll<Text>())TextEnabled(t);
        ApplySceneTexturesSafe(SceneManager.GetActiveScene().name);
        foreach(Menu m in Resources.FindObjectsOfTypeAll<Menu>())
        {
            // Recalculate is patched with MenuPrefix, so each menu is configured a second time in
            // non-UI mode.
            ConfigureMenu(m,true);m.Recalculate();
            foreach(MenuElement e in m.elements)if(e.title=="DisableRhymes"&&!e.isVisible)hiddenControls++;
        }
        // Runtime probe: every extracted source must resolve through AC's actual registered language lookup.
        if(KickStarter.runtimeLanguages==null){Log.LogError("Self-test could not find RuntimeLanguages.");yield break;}
        int checks=0,failures=0;
        // The language preference is recorded so the log can show it before and after the lookups.
        int oldLanguage=Options.GetLanguage();
        InSelfTest=true;
        // Checks equal twice the total number of sources: a line with three sources adds six
        // checks.
        foreach(KeyValuePair<int,Line> entry in Lines)
        {foreach(string source in entry.Value.Sources)
        {for(int mode=0;mode<=1;mode++){checks++;if(KickStarter.runtimeLanguages.GetTranslation(source,entry.Key,mode)!=entry.Value.Text)failures++;}}}
        InSelfTest=false;
        ActionSpeech head=ScriptableObject.CreateInstance<ActionSpeech>();
        ActionSpeech sibling=ScriptableObject.CreateInstance<ActionSpeech>();
        ActionSpeech fallback=ScriptableObject.CreateInstance<ActionSpeech>();
        // The head ends with Skip and points skipActionActual at fallback, so End must map that
        // reference to an index in the list it is given.
        head.endAction=ResultAction.Skip;head.skipAction=0;head.skipActionActual=fallback;
        List<AC.Action> actions=new List<AC.Action>{sibling};
        // First case: fallback is absent from the list, and the result is true only when End
        // returns skipAction 0.
        bool orphanFallback=head.End(actions).skipAction==0&&!actions.Contains(fallback);
        actions.Add(fallback);
        // Second case: fallback now sits at index 1, and the result is true only when End returns
        // that index.
        bool memberPriority=head.End(actions).skipAction==1;
        UnityEngine.Object.Destroy(head);UnityEngine.Object.Destroy(sibling);UnityEngine.Object.Destroy(fallback);
        Log.LogInfo("Runtime self-test: lookupChecks="+checks+"; failures="+failures+"; modes=0,1; preferenceBefore="+oldLanguage+"; preferenceAfter="+Options.GetLanguage()+"; orphanFallback="+orphanFallback+"; memberPriority="+memberPriority+"; hiddenRhymeControls="+hiddenControls+"; no game progress or save slot touched.");
    }
}
}
