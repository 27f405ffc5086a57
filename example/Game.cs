/*
 * Builds the game-side content the plug-in works on, then loads the plug-in into it. The
 * constructor fills the shared KickStarter and variable registries and wires the speech,
 * conversation, inventory, cursor and journal data. It also creates the menus with named textures
 * and builds Unity UI texts and scene sprites, all before any plug-in code runs. Load then hands
 * the plug-in assembly to the Chainloader and only afterwards sets KickStarter.runtimeLanguages,
 * with frames run on each side, so the plug-in starts without a language manager. Every object is
 * built once per Game and shared by whatever reads it later.
 */
using AC;
using BepInEx.Bootstrap;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace Example
{
/// <summary>
/// The game stand-in's content, as the game holds it: a small scene, menus, UI texts, sprites, variables and
/// inventory; and the host's part of loading the plug-in through the BepInEx stand-in.
/// </summary>
public sealed class Game
{
    /// <summary>
    /// Assigned to every UI text built here; checks compare fonts against this exact instance to
    /// tell a kept font from a swapped one.
    /// </summary>
    public readonly Font gameFont=new Font{name="GameFont"};
    public readonly Dialog dialog=new Dialog();
    /// <summary>
    /// lineID 100 is the ID that the line lookups pair with the name "Guide".
    /// </summary>
    public readonly AC.Char guide=new AC.Char{speechLabel="Guide",lineID=100};
    public readonly Hotspot door=new Hotspot{hotspotName="Door",displayLineID=200},lamp=new Hotspot{hotspotName="Lamp",displayLineID=201};
    // The scene keeps its own copy of the weather, which GlobalVariables does not hold.
    public readonly GVar weather=new GVar{id=1,label="Weather",textVal="rainy"},localWeather=new GVar{id=1,label="Weather",textVal="rainy"};
    /// <summary>
    /// Made through CreateInstance because ActionSpeech is a ScriptableObject; its speaker, lineID
    /// and text are filled in by the constructor.
    /// </summary>
    public readonly ActionSpeech welcome=ScriptableObject.CreateInstance<ActionSpeech>();
    public readonly Conversation conversation=new Conversation();
    /// <summary>
    /// Only oilCan has an altLabel beside its label; the other items carry a label alone.
    /// </summary>
    public readonly InvItem key=new InvItem{id=1,lineID=500,label="Rusty key"},oilCan=new InvItem{id=2,lineID=501,label="Lamp oil",altLabel="Oil can"},candle=new InvItem{id=3,lineID=502,label="Candle"};
    public readonly RuntimeInventory inventory=new RuntimeInventory{hotspotPrefix="Use",hotspotPrefixLineID=607};
    public readonly InvVar weight=new InvVar{textValue="Heavy",lineID=600};
    public readonly CursorManager cursors=new CursorManager();
    /// <summary>
    /// weatherLabel holds the [var:1] token naming the variable with id 1; hint sets no lineID.
    /// </summary>
    public readonly MenuLabel continueLabel=new MenuLabel{title="Continue",ID=1,lineID=400,label="Continue"},hint=new MenuLabel{title="Hint",ID=2,label="Press any key"},weatherLabel=new MenuLabel{title="Weather",ID=3,label="Weather: [var:1]"};
    public readonly MenuButton openButton=new MenuButton{title="Open",ID=4,label="Open",hotspotLabel="Open",hotspotLabelID=602};
    public readonly MenuCrafting crafting=new MenuCrafting{title="Crafting",ID=5};
    public readonly MenuJournal journal=new MenuJournal{title="Journal",ID=6};
    public readonly MenuGraphic picture=new MenuGraphic{title="Picture",ID=7};
    /// <summary>
    /// The three DisableRhymes toggles differ only in lineID and in the menu that holds them; the
    /// checks expect those with 9074 and 9379 hidden and the one with 9000 left visible.
    /// </summary>
    public readonly MenuToggle subtitles=new MenuToggle{title="Subtitles",lineID=604,label="Subtitles",isOn=true,onTextLineID=605},rhymes=new MenuToggle{title="DisableRhymes",lineID=9074,label="Disable rhymes"},
        music=new MenuToggle{title="Music",label="Music"},titleRhymes=new MenuToggle{title="DisableRhymes",lineID=9379,label="Disable rhymes"},otherRhymes=new MenuToggle{title="DisableRhymes",lineID=9000,label="Disable rhymes"};
    /// <summary>
    /// Readonly, yet assigned in the constructor once the elements they list exist.
    /// </summary>
    public readonly Menu pause,options,titleOptions,extras;
    public readonly Text title,quit,version;
    public readonly SpriteRenderer slideshow,instructions;
    public readonly Image controls;
    public Game()
    {
        // The Title scene is loaded first, so it is the active scene while everything below is
        // built.
        SceneManager.LoadScene("Title");
        // Registered on KickStarter so that code finding the dialog through it reaches this
        // instance.
        KickStarter.dialog=dialog;
        // Id 1 goes into both the global and the local list, each as its own GVar, so [var:1] and
        // [localvar:1] resolve to different objects with equal values.
        GlobalVariables.globalVars.Add(weather);LocalVariables.localVars.Add(localWeather);
        welcome.speaker=guide;welcome.lineID=300;welcome.messageText="Welcome to the mine.\r\nToday it is [var:1].";
        // [var:1] names the global variable and [localvar:1] the scene copy; only the first is
        // expected to show in Chinese.
        conversation.options.Add(new ButtonDialog{label="Ask about the [var:1] weather"});
        conversation.options.Add(new ButtonDialog{label="Ask about the [localvar:1] weather outside"});
        cursors.cursorIcons.Add(new CursorIcon{id=0,label="Examine",lineID=601});
        crafting.items.Add(key);
        journal.pages.Add(new JournalPage{text="Day one: the mine is closed.",lineID=603});
        // Textures named like the localized ones: all of their size but the journal's.
        openButton.backgroundTexture=EnglishTexture("loading_1",32,18);openButton.highlightTexture=EnglishTexture("loading_2",32,18);
        // MenuGraphic reads its texture through a CursorIconBase holder.
        picture.graphic=new CursorIconBase{texture=EnglishTexture("loading_3",32,18)};journal.backgroundTexture=EnglishTexture("loading_4",10,10);
        // An IMGUI menu (unityUI false) that holds every element kind the example checks.
        pause=NewMenu("Pause",false,continueLabel,hint,weatherLabel,openButton,crafting,journal,picture);
        pause.backgroundTexture=EnglishTexture("ControlScheme",32,18);
        // Options and TitleOptions use Unity UI, and each rhymes toggle sits in a different menu.
        options=NewMenu("Options",true,subtitles,rhymes,music);
        titleOptions=NewMenu("TitleOptions",true,titleRhymes);
        extras=NewMenu("Extras",false,otherRhymes);
        // Only the two Unity UI menus get their controls now; options is loaded again later, after
        // the plug-in is in.
        options.LoadUnityUI();titleOptions.LoadUnityUI();
        // Title starts with no text, so its first string arrives after the plug-in has loaded,
        // while Quit and Version are set before.
        title=UiText("Canvas(Clone)/Panel/Title",null);
        quit=UiText("Canvas(Clone)/Panel/Quit","Quit");
        version=UiText("Canvas(Clone)/Panel/Version","Version 1.0");
        slideshow=NewSprite("Slideshow","loading_1");
        instructions=NewSprite("LoadingInstructions","LoadingInstructions");
        // A UI Image rather than a SpriteRenderer, so sprite replacement has to reach both
        // component kinds.
        controls=new GameObject("Controls").AddComponent<Image>();controls.sprite=EnglishSprite("ControlScheme");
    }
    // The host's part: the BepInEx loader loads the plug-in; the game's language manager comes up a few frames later.
    public void Load()
    {
        // The plug-in is looked up beside the running assembly; if the file is missing,
        // Assembly.LoadFrom throws.
        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory,"IFFGZH.dll")));
        // runtimeLanguages stays unset through the first three frames, so anything the plug-in
        // does then runs without a language manager.
        Frames(3);KickStarter.runtimeLanguages=new RuntimeLanguages();Frames(3);
    }
    /// <summary>
    /// Runs count frames in turn; a count of zero or less runs none.
    /// </summary>
    public static void Frames(int count){for(int i=0;i<count;i++)MonoBehaviour.RunFrame();}
    /// <summary>
    /// RGBA32 without mipmaps; only the name and the width and height can tie it to a localized
    /// counterpart.
    /// </summary>
    public static Texture2D EnglishTexture(string name,int width,int height){return new Texture2D(width,height,TextureFormat.RGBA32,false){name=name};}
    /// <summary>
    /// The sprite spans the whole 32 by 18 texture with a centred pivot and takes the texture's
    /// name.
    /// </summary>
    public static Sprite EnglishSprite(string name){Sprite sprite=Sprite.Create(EnglishTexture(name,32,18),new Rect(0,0,32,18),new Vector2(0.5f,0.5f));sprite.name=name;return sprite;}
    public static SpriteRenderer NewSprite(string objectName,string spriteName)
    {SpriteRenderer renderer=new GameObject(objectName).AddComponent<SpriteRenderer>();renderer.sprite=EnglishSprite(spriteName);return renderer;}
    /// <summary>
    /// Elements are appended in the order given.
    /// </summary>
    private static Menu NewMenu(string title,bool unityUI,params MenuElement[] elements)
    {Menu menu=ScriptableObject.CreateInstance<Menu>();menu.title=title;menu.useUnityUI=unityUI;menu.elements.AddRange(elements);return menu;}
    /// <summary>
    /// Builds one GameObject per path segment, each a child of the one before, and puts the Text on
    /// the last. For "Canvas(Clone)/Panel/Title" that gives a root Canvas(Clone) holding Panel,
    /// which holds Title. A null value leaves the text unset.
    /// </summary>
    private Text UiText(string path,string value)
    {
        Transform parent=null;
        foreach(string name in path.Split('/')){GameObject node=new GameObject(name);node.transform.parent=parent;parent=node.transform;}
        Text text=parent.gameObject.AddComponent<Text>();text.font=gameFont;text.text=value;return text;
    }
}
}
