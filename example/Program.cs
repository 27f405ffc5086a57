/*
 * Runs the game with the plug-in loaded and prints one line per checked behaviour, each prefixed
 * by a job number, then quits the plug-in and prints what remains. Every call goes through the
 * objects the Game constructor built, so order matters. The title text is set before its atlas is
 * read, the Options menu is reloaded before its fonts are listed, and the Mine load and the frame
 * counts decide when sprites are replaced. The last block destroys the Chainloader's manager
 * object and repeats earlier lookups. The tests read this output from a child process.
 */
using AC;
using BepInEx.Bootstrap;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Example
{
/// <summary>
/// The host: the game stand-in loads the plug-in through the BepInEx stand-in, shows one item of every job
/// as the player sees it, then quits.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Game game=new Game();
        game.Load();
        // The language index every lookup below passes on.
        int language=Options.GetLanguage();
        RuntimeLanguages languages=KickStarter.runtimeLanguages;
        // Lookups take the displayed text, a lineID and the language; a text that doesn't fit the
        // lineID comes back as given, as the Goodbye calls show.
        Show("2 line by its English source",languages.GetTranslation("Guide",100,language));
        // messageText holds a CRLF, which must still match the catalogue line.
        Show("2 line by its English source with CRLF",languages.GetTranslation(game.welcome.messageText,300,language));
        // Text already in Chinese comes back unchanged.
        Show("2 line already in Chinese",languages.GetTranslation("向导",100,language));
        // The first Goodbye call writes the warning; the second shows that it isn't written again.
        languages.GetTranslation("Goodbye",100,language);
        Show("2 line not a source, asked twice and warned once",languages.GetTranslation("Goodbye",100,language));
        Show("3 menu label by lineID",game.continueLabel.GetLabel(0,language));
        Show("3 menu label by E context",game.hint.GetLabel(0,language));
        // Title has had no text until now, so this is the first string the plug-in sees for it.
        game.title.text="New Game";
        // Printing the font name beside the text shows whether the font was swapped along with the
        // string.
        Show("4 UI text set under a (Clone)",game.title.text+" in "+game.title.font.name);
        Show("4 UI text set before the plug-in loaded",game.quit.text+" in "+game.quit.font.name);
        // Version was set before loading and is expected to stay English with gameFont.
        Show("4 UI text in English",game.version.text+" in "+game.version.font.name);
        Show("5 inventory altLabel through InvItem.GetLabel",game.oilCan.GetLabel(language));
        Show("5 inventory label through RuntimeInventory.GetLabel",game.inventory.GetLabel(game.candle,language));
        Show("6 variable in a menu label",game.weatherLabel.GetLabel(0,language));
        Show("6 variable in a conversation option",game.conversation.GetOptionName(0));
        // Read outside any display call, the variable keeps its stored English value.
        Show("6 variable read by the game outside a display",game.weather.GetValue());
        Show("6 scene variable that GlobalVariables does not hold",game.conversation.GetOptionName(1));
        // StartSpeech fills dialog.shownText with the speaker and the line, which is printed next.
        game.welcome.StartSpeech();
        Show("6 and 7 speech shown by Dialog.StartDialog",game.dialog.shownText);
        Show("8 hotspot with a catalogue line",game.door.GetFullLabel(language));
        Show("8 hotspot without one",game.lamp.GetFullLabel(language));
        Show("9 AC.Char.GetName",game.guide.GetName(language));
        Show("9 InvVar.GetDisplayValue",game.weight.GetDisplayValue(language));
        Show("9 CursorManager.GetLabelFromID",game.cursors.GetLabelFromID(0,language));
        Show("9 MenuButton.GetHotspotLabel",game.openButton.GetHotspotLabel(language));
        Show("9 MenuCrafting.GetLabel",game.crafting.GetLabel(0,language));
        Show("9 MenuJournal.TranslatePage",game.journal.TranslatePage(0,language));
        // displayText is only filled once PreDisplay has run.
        game.subtitles.PreDisplay(0,language,false);
        Show("9 MenuToggle.PreDisplay",game.subtitles.displayText);
        Show("9 MenuToggle.GetLabel",game.subtitles.GetLabel(0,language));
        Show("9 RuntimeInventory.GetHotspotPrefixLabel",game.inventory.GetHotspotPrefixLabel(game.key,language));
        // Only slot 0 holds an item, so slot 1 shows the literal that the method supplies for an
        // empty slot.
        Show("10 hard-coded literal of an empty crafting slot",game.crafting.GetLabel(1,language));
        // The style starts with gameFont, so the later print shows whether Display handed it back.
        GUIStyle style=new GUIStyle{font=game.gameFont};
        // drawnFont is read afterwards to see which font drew the label.
        game.continueLabel.Display(style,0,1,false);
        Show("11 IMGUI label drawn",game.continueLabel.drawnFont.name+"; style font after: "+style.font.name);
        // Page 5 doesn't exist, so Display throws; the exception is caught in order to read the
        // style's font after a failed draw.
        try{game.journal.Display(style,5,1,false);}catch(ArgumentOutOfRangeException){}
        Show("11 IMGUI journal page that throws","style font after: "+style.font.name);
        // Reloaded and recalculated after the plug-in loaded, before fonts, visibility and
        // navigation are read.
        game.options.LoadUnityUI();game.options.Recalculate();
        Show("12 Options fonts",String.Join(", ",game.options.elements.ConvertAll(e=>e.title+"="+e.font.name)));
        // The toggle with lineID 9074; its visibility, clickability and the active state of its
        // control are each printed.
        Show("12 DisableRhymes 9074","visible="+game.rhymes.isVisible+"; clickable="+game.rhymes.isClickable+"; ui toggle active="+game.rhymes.uiToggle.gameObject.activeSelf);
        // With the rhymes toggle hidden, this shows whether Subtitles and Music point at each
        // other.
        Show("12 gamepad navigation","Subtitles down="+game.subtitles.uiToggle.navigation.selectOnDown.name+"; Music up="+game.music.uiToggle.navigation.selectOnUp.name);
        Show("12 DisableRhymes with another lineID","visible="+game.otherRhymes.isVisible);
        Show("13 menu background",Describe(game.pause.backgroundTexture));
        Show("13 element background and highlight",Describe(game.openButton.backgroundTexture)+", "+Describe(game.openButton.highlightTexture));
        Show("13 MenuGraphic",Describe(game.picture.graphic.texture));
        Show("13 texture of another size",Describe(game.journal.backgroundTexture));
        Show("14 slideshow and UI image",Describe(game.slideshow.sprite.texture)+", "+Describe(game.controls.sprite.texture));
        Show("14 LoadingInstructions","enabled="+game.instructions.enabled);
        // present exists before Mine loads, so the work done at the load itself has to reach it.
        SpriteRenderer present=Game.NewSprite("Slideshow","loading_2");SceneManager.LoadScene("Mine");
        Show("14 renderer present at a scene load",Describe(present.sprite.texture));
        // late is created after the load and is given one frame.
        SpriteRenderer late=Game.NewSprite("Slideshow","loading_3");Game.Frames(1);
        Show("14 renderer made right after a scene load",Describe(late.sprite.texture));
        // Past the passes after the load, only the slideshow's own tracking puts the sprite back.
        Game.Frames(4);late.sprite=Game.EnglishSprite("loading_3");Game.Frames(1);
        Show("14 slideshow set back to English, next frame",Describe(late.sprite.texture));
        // The renderer is destroyed while tracked, and one frame is run to show that it is dropped
        // without error.
        UnityEngine.Object.Destroy(late.gameObject);Game.Frames(1);
        Show("14 slideshow renderer destroyed","dropped without error");
        // The atlas is captured before new characters arrive so that the two references can be
        // compared.
        Texture atlas=game.title.font.material.mainTexture;
        game.title.text="龍門";
        Texture rebuilt=game.title.font.material.mainTexture;
        // rebuilt!=atlas compares references, and the filter mode is that of the new atlas.
        Show("15 atlas rebuilt for new characters","new atlas="+(rebuilt!=atlas)+"; filter="+rebuilt.filterMode);
        // The game quits: the plug-in is destroyed with the manager object.
        UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        // The same lookups as earlier, now with the plug-in gone.
        Show("17 after quitting, line and hotspot",languages.GetTranslation("Guide",100,language)+", "+game.door.GetFullLabel(language));
        Show("17 after quitting, menu background destroyed",(game.pause.backgroundTexture==null).ToString());
        // A fresh Slideshow renderer and five frames after a Title load show whether any
        // replacement still happens.
        SpriteRenderer after=Game.NewSprite("Slideshow","loading_1");SceneManager.LoadScene("Title");Game.Frames(5);
        Show("17 after quitting, scene load",Describe(after.sprite.texture));
    }
    /// <summary>
    /// HideAndDontSave is the mark read as localized; any other flags print as English.
    /// </summary>
    private static string Describe(Texture texture)
    {return texture.name+(texture.hideFlags==HideFlags.HideAndDontSave?" (localized)":" (English)");}
    /// <summary>
    /// Every line is the job, a colon and what is seen; the tests search the output for these exact
    /// strings.
    /// </summary>
    private static void Show(string job,string seen){Console.WriteLine(job+": "+seen);}
}
}
