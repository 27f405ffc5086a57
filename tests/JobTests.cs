/*
 * Checks each plug-in behaviour against one Game loaded once for the whole class, with all console
 * output captured in Log so that assertions can read the plug-in's messages. A test that needs
 * only its own messages takes the log's length first and reads Since that mark. Tests that depend
 * on a shared object, such as the title text, set it themselves. The font test loads a second
 * plug-in copy into its own load context with a patched asset loader. The unload test starts the
 * example as a child process and checks its printed lines.
 */
using AC;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
namespace Tests
{
/// <summary>
/// One test a job, through the plug-in as the BepInEx stand-in loads it into the example's game, then the
/// rules those jobs rest on. The plug-in loads once a process, so the tests share one loaded game.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Receives everything written to the console once LoadGame redirects it; it is never cleared,
    /// so offsets taken from it stay valid.
    /// </summary>
    private static readonly StringWriter Log=new StringWriter();
    /// <summary>
    /// Static, so the game and the plug-in load once, the first time the class's statics are
    /// touched.
    /// </summary>
    private static readonly Game Game=LoadGame();
    /// <summary>
    /// Output is redirected before the game is built, so messages written during the load are kept.
    /// </summary>
    private static Game LoadGame(){Console.SetOut(Log);Game game=new Game();game.Load();return game;}
    /// <summary>
    /// start is a character offset: if the log holds 120 characters, Since(120) returns only what
    /// is written afterwards.
    /// </summary>
    private static string Since(int start){return Log.ToString().Substring(start);}
    /// <summary>
    /// The game's own textures never set hideFlags, so this flag singles out the plug-in's
    /// replacements.
    /// </summary>
    private static bool Localized(UnityEngine.Object asset){return asset.hideFlags==HideFlags.HideAndDontSave;}
    [Fact]
    public void LoadReadsCatalogueFontAndTextures()
    {
        string log=Since(0);
        // Names and counts must match exactly, so any change to the font, the texture set or the
        // catalogue means updating these strings.
        Assert.Contains("Embedded pixel font ready: fusion-pixel; family=Fusion Pixel 12px Prop zh-Hans; baseSize=12;",log);
        Assert.Contains("Localized textures ready: textures=10; sprites=10;",log);
        Assert.Contains("Full text ready: 12 lineIDs; 7 context selectors; 1 method literals;",log);
    }
    [Fact]
    public void FontLackingACatalogueCharacterKeepsEnglishAndInstallsNothing()
    {
        // Touching Game first makes the shared load run before start is taken, so its ready lines
        // fall outside the slice read below.
        Assert.NotNull(Game);
        int start=Log.GetStringBuilder().Length;
        // A Harmony instance with its own id, so that unpatching removes only this test's patch.
        Harmony harmony=new Harmony("tests.font-without-ideographs");
        // WithoutIdeographs runs as a prefix on AssetBundle.LoadFromMemory and rewrites the bytes
        // before the bundle reads them; the finally below removes the patch even if loading
        // throws, so later tests see the real loader.
        harmony.Patch(AccessTools.Method(typeof(AssetBundle),"LoadFromMemory"),new HarmonyMethod(typeof(JobTests),nameof(WithoutIdeographs)));
        // A second copy of the plug-in has static state of its own, as at a fresh start.
        try{Chainloader.LoadPlugins(new AssemblyLoadContext("fresh").LoadFromAssemblyPath(typeof(IFFGZH.FullPlugin).Assembly.Location));}
        finally{harmony.UnpatchAll(harmony.Id);}
        string log=Since(start);
        // The font step failing stops the load, so neither the texture step nor the text step
        // reports ready.
        Assert.Contains("Could not initialize the embedded pixel font; keeping English",log);
        Assert.DoesNotContain("Localized textures ready",log);
        Assert.DoesNotContain("Full text ready",log);
    }
    /// <summary>
    /// __0 is Harmony's name for the first argument, and ref lets a new array replace it. The bytes
    /// are read as UTF-8, the ",4E00-9FFF" entry is removed and the rest is written back, so the
    /// font's listed ranges lack that span.
    /// </summary>
    private static void WithoutIdeographs(ref byte[] __0){__0=Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(__0).Replace(",4E00-9FFF",""));}
    [Fact]
    public void LineTranslationTakesSourcesAndChineseAndGuardsTheRest()
    {
        RuntimeLanguages languages=KickStarter.runtimeLanguages;
        // With language 0 and the English source, the Chinese line is returned.
        Assert.Equal("向导",languages.GetTranslation("Guide",100,0));
        // Language 1 translates as well, and lineID 400 answers to "Resume".
        Assert.Equal("继续",languages.GetTranslation("Resume",400,1));
        Assert.Equal("向导",languages.GetTranslation("向导",100,1));
        // CR/LF and a lone CR read as the catalogue's LF.
        Assert.Equal("欢迎来到矿井。今天[var:1]。",languages.GetTranslation("Welcome to the mine.\r\nToday it is [var:1].",300,0));
        Assert.Equal("欢迎来到矿井。今天[var:1]。",languages.GetTranslation("Welcome to the mine.\rToday it is [var:1].",300,0));
        // The log is marked so that the warning count covers only the two calls below.
        int start=Log.GetStringBuilder().Length;
        // "Farewell" is not the source for lineID 100, so it comes back unchanged both times.
        Assert.Equal("Farewell",languages.GetTranslation("Farewell",100,1));
        Assert.Equal("Farewell",languages.GetTranslation("Farewell",100,1));
        // Exactly one match: the mismatch is warned about once, however often it is asked.
        Assert.Single(Regex.Matches(Since(start),"Line source guard mismatch: lineID=100; source=Farewell"));
    }
    [Fact]
    public void MenuLabelsByLineIDAndByContext()
    {
        // continueLabel is found by its lineID 400, while hint has no lineID.
        Assert.Equal("继续",Game.continueLabel.GetLabel(0,0));
        Assert.Equal("按任意键",Game.hint.GetLabel(0,0));
    }
    [Fact]
    public void UnityTextByHierarchyPathWithThePixelFontForChinese()
    {
        // The title is set here because other tests change it; both its text and its font are
        // expected to be replaced.
        Game.title.text="New Game";
        Assert.Equal("新游戏",Game.title.text);
        Assert.Equal("fusion-pixel",Game.title.font.name);
        // Quit was set before the plug-in loaded and still ends up translated, in the pixel font.
        Assert.Equal("退出",Game.quit.text);
        Assert.Equal("fusion-pixel",Game.quit.font.name);
        // An English text keeps the very same font object, not just one with the same name.
        Game.version.text="Version 1.0";
        Assert.Same(Game.gameFont,Game.version.font);
    }
    [Fact]
    public void InventoryLabelsByItemContext()
    {
        // Item labels are read in language 0 through both the item's and the inventory's entry
        // point.
        Assert.Equal("油壶",Game.oilCan.GetLabel(0));
        Assert.Equal("蜡烛",Game.inventory.GetLabel(Game.candle,0));
    }
    [Fact]
    public void VariablesAreChineseOnlyWhileDisplayedAndOnlyTheGlobalOne()
    {
        // Inside a display call, the global variable's value shows translated, within a translated
        // label.
        Assert.Equal("天气：下雨",Game.weatherLabel.GetLabel(0,0));
        Assert.Equal("Ask about the 下雨 weather",Game.conversation.GetOptionName(0));
        // Read directly, the stored value is still English.
        Assert.Equal("rainy",Game.weather.GetValue());
        // The [localvar:1] option keeps the English value.
        Assert.Equal("Ask about the rainy weather outside",Game.conversation.GetOptionName(1));
        // A scoped method that throws leaves the display depth as it was.
        Assert.Throws<ArgumentOutOfRangeException>(()=>Game.conversation.GetOptionName(9));
        // After the throw, the next read is outside any display again and has to stay English.
        Assert.Equal("rainy",Game.weather.GetValue());
    }
    [Fact]
    public void SpeechIsShownInChinese()
    {
        Game.welcome.StartSpeech();
        // Speaker name, then the line with [var:1] resolved and translated.
        Assert.Equal("向导: 欢迎来到矿井。今天下雨。",Game.dialog.shownText);
    }
    [Fact]
    public void HotspotLabelByDisplayLineIDElseItsOwnName()
    {
        // Door is found by displayLineID 200, and Lamp falls back to its hotspotName.
        Assert.Equal("门",Game.door.GetFullLabel(0));
        Assert.Equal("Lamp",Game.lamp.GetFullLabel(0));
    }
    [Fact]
    public void RenderingLanguageTakesTheTranslationPathInLanguageZero()
    {
        // PreDisplay fills displayText before the array reads it.
        Game.subtitles.PreDisplay(0,0,false);
        // Arrays are compared element by element, so a failure points at the one call in the
        // second array that differs.
        Assert.Equal(new[]{"向导","沉重","查看","打开","生锈的钥匙","第一天：矿井关闭了。","字幕 : 开","字幕 : 开","使用 生锈的钥匙"},new[]{
            Game.guide.GetName(0),Game.weight.GetDisplayValue(0),Game.cursors.GetLabelFromID(0,0),Game.openButton.GetHotspotLabel(0),Game.crafting.GetLabel(0,0),
            Game.journal.TranslatePage(0,0),Game.subtitles.displayText,Game.subtitles.GetLabel(0,0),Game.inventory.GetHotspotPrefixLabel(Game.key,0)});
    }
    [Fact]
    public void HardCodedLiteralIsShownInChinese(){Assert.Equal("空",Game.crafting.GetLabel(1,0));}
    [Fact]
    public void ImguiDrawsWithThePixelFontAndGivesTheStyleItsFontBack()
    {
        GUIStyle style=new GUIStyle{font=Game.gameFont};
        // hint draws with the pixel font, while the style keeps gameFont afterwards.
        Game.hint.Display(style,0,1,false);
        Assert.Equal("fusion-pixel",Game.hint.drawnFont.name);
        Assert.Same(Game.gameFont,style.font);
        // Page 9 doesn't exist; the style must get its font back even when the draw throws.
        Assert.Throws<ArgumentOutOfRangeException>(()=>Game.journal.Display(style,9,1,false));
        Assert.Same(Game.gameFont,style.font);
    }
    [Fact]
    public void MenusGetThePixelFontAndHideTheRhymesToggle()
    {
        // Reloaded and recalculated so that the checks read the state after the plug-in has
        // handled the menu.
        Game.options.LoadUnityUI();Game.options.Recalculate();
        Assert.All(Game.options.elements,element=>Assert.Equal("fusion-pixel",element.font.name));
        // lineID 9074 is hidden three ways: not visible, not clickable and its control inactive.
        Assert.False(Game.rhymes.isVisible||Game.rhymes.isClickable||Game.rhymes.uiToggle.gameObject.activeSelf);
        Assert.False(Game.titleRhymes.isVisible);
        // Navigation skips the hidden toggle, so Subtitles and Music link straight to each other.
        Assert.Same(Game.music.uiToggle,Game.subtitles.uiToggle.navigation.selectOnDown);
        Assert.Same(Game.subtitles.uiToggle,Game.music.uiToggle.navigation.selectOnUp);
        // lineID 9000 keeps its visibility, so the DisableRhymes title alone doesn't select a
        // toggle.
        Assert.True(Game.otherRhymes.isVisible);
    }
    [Fact]
    public void MenuTexturesOfTheSameNameAndSizeAreSwapped()
    {
        // All four textures are 32 by 18 and carry localized names.
        Assert.True(Localized(Game.pause.backgroundTexture)&&Localized(Game.openButton.backgroundTexture)&&Localized(Game.openButton.highlightTexture)&&Localized(Game.picture.graphic.texture));
        // The journal's 10 by 10 texture differs in size and stays English.
        Assert.False(Localized(Game.journal.backgroundTexture));
    }
    [Fact]
    public void SceneSpritesAreSwappedAndKeptLocalized()
    {
        Assert.True(Localized(Game.slideshow.sprite)&&Localized(Game.controls.sprite));
        // The LoadingInstructions renderer is disabled rather than given a new sprite.
        Assert.False(Game.instructions.enabled);
        // present exists before Mine loads and must be replaced by the load itself.
        SpriteRenderer present=Game.NewSprite("Slideshow","loading_2");SceneManager.LoadScene("Mine");
        Assert.True(Localized(present.sprite));
        // late appears after the load and must be replaced within one frame.
        SpriteRenderer late=Game.NewSprite("Slideshow","loading_3");Game.Frames(1);
        Assert.True(Localized(late.sprite));
        // Four more frames, then the sprite is set back to English by hand; one frame later it
        // must be localized again.
        Game.Frames(4);late.sprite=Game.EnglishSprite("loading_3");Game.Frames(1);
        Assert.True(Localized(late.sprite));
        // Destroying the tracked renderer must not throw on the next frame; nothing more is
        // asserted.
        UnityEngine.Object.Destroy(late.gameObject);Game.Frames(1);
    }
    [Fact]
    public void RebuiltAtlasIsPointFilteredAgain()
    {
        // Known characters come first, so the captured atlas is the one from before the new
        // characters.
        Game.title.text="New Game";
        Texture atlas=Game.title.font.material.mainTexture;
        Game.title.text="龍門";
        // Characters missing from the atlas make it rebuild into a different texture.
        Assert.NotSame(atlas,Game.title.font.material.mainTexture);
        // The rebuilt atlas must be point filtered again.
        Assert.Equal(FilterMode.Point,Game.title.font.material.mainTexture.filterMode);
    }
    [Fact]
    public void StartSelfTestPasses()
    {
        // Matches the self-test line written during the shared load; ".*" skips the fields between
        // failures and orphanFallback.
        Assert.Matches(@"Runtime self-test: lookupChecks=26; failures=0; .*orphanFallback=True; memberPriority=True; hiddenRhymeControls=2;",Since(0));
    }
    [Fact]
    public void UnloadShowsEnglishAgain()
    {
        // Unloading ends the patches for the whole process, so the example's own run is read.
        Process example=Process.Start(new ProcessStartInfo("dotnet",Path.Combine(AppContext.BaseDirectory,"example.dll")){RedirectStandardOutput=true});
        // The output is read to the end before WaitForExit, so a full pipe can't stall the child.
        string output=example.StandardOutput.ReadToEnd();example.WaitForExit();
        // These are the lines the example prints after destroying the manager object: the English
        // line and hotspot, the background gone and the sprite left English.
        Assert.Contains("17 after quitting, line and hotspot: Guide, Door",output);
        Assert.Contains("17 after quitting, menu background destroyed: True",output);
        Assert.Contains("17 after quitting, scene load: loading_1 (English)",output);
    }
}
}
