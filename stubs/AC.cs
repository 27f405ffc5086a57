// Stand-in for the game's adventure framework (namespace AC): the members that the plug-in hooks and the
// example's game calls, each doing the framework's plain work. The game knows English alone.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
namespace AC
{
/// <summary>
/// Game-side text reaches the screen through RuntimeLanguages.Translate. Language 0 returns the
/// text unchanged, and any higher number asks KickStarter.runtimeLanguages, so that field must be
/// set before Options.language is made non-zero. Speech, conversation options and MenuLabel replace
/// [var:N] and [localvar:N] tokens after translating. Dialog.StartDialog does not translate, so
/// ActionSpeech translates before calling it. The menu elements' Display methods read
/// Options.GetLanguage() themselves and pass their text to the style font's
/// RequestCharactersInTexture, recording that font in drawnFont.
/// </summary>
public static class KickStarter{public static RuntimeLanguages runtimeLanguages;public static Dialog dialog;}
public class RuntimeLanguages
{
    // The game ships no Chinese, so a lookup gives the game's own text.
    public string GetTranslation(string originalText,int lineID,int language){return originalText;}
    // Language 0 is the English itself; another language goes through the lookup.
    internal static string Translate(string text,int lineID,int language)
    {return language>0?KickStarter.runtimeLanguages.GetTranslation(text,lineID,language):text;}
}
public static class Options
{
    public static int language;
    public static int GetLanguage(){return language;}
}
public class GVar
{
    public int id;public string label;public int val;public string textVal;
    // A string variable gives its text, any other its number.
    public string GetValue(){return textVal??val.ToString();}
}
public static class GlobalVariables
{
    public static readonly List<GVar> globalVars=new List<GVar>();
    public static GVar GetVariable(int _id){return globalVars.Find(v=>v.id==_id);}
    // A [var:N] or [localvar:N] token becomes that variable's value.
    internal static string ConvertTokens(string text)
    {
        return Regex.Replace(text,@"\[(local)?var:(\d+)\]",m=>{int id=Int32.Parse(m.Groups[2].Value);
            GVar v=m.Groups[1].Success?LocalVariables.localVars.Find(l=>l.id==id):GetVariable(id);return v==null?m.Value:v.GetValue();});
    }
}
// The scene's own variables, which GlobalVariables does not hold.
public static class LocalVariables{public static readonly List<GVar> localVars=new List<GVar>();}
public class Char{public string speechLabel;public int lineID=-1;public string GetName(int languageNumber){return RuntimeLanguages.Translate(speechLabel,lineID,languageNumber);}}
public class Dialog
{
    // What the speech window shows.
    public string shownText;
    public void StartDialog(Char _speaker,string _text,bool isBackground,int lineID,bool noAnimation)
    {shownText=(_speaker==null?"":_speaker.GetName(Options.GetLanguage())+": ")+GlobalVariables.ConvertTokens(_text);}
}
public class Hotspot
{
    public string hotspotName;public int displayLineID=-1;
    public string GetName(int languageNumber){return RuntimeLanguages.Translate(hotspotName,displayLineID,languageNumber);}
    // The label the cursor shows over the hotspot.
    public string GetFullLabel(int languageNumber){return GetName(languageNumber);}
}
public class InvItem
{
    public int id;public int lineID=-1;public string label;public string altLabel;
    public string GetLabel(int languageNumber){return RuntimeLanguages.Translate(String.IsNullOrEmpty(altLabel)?label:altLabel,lineID,languageNumber);}
}
public class InvVar{public string textValue;public int lineID=-1;public string GetDisplayValue(int languageNumber){return RuntimeLanguages.Translate(textValue,lineID,languageNumber);}}
public class RuntimeInventory
{
    public string hotspotPrefix;public int hotspotPrefixLineID=-1;
    // The item's own label, as the inventory lists it.
    public string GetLabel(InvItem item,int languageNumber){return RuntimeLanguages.Translate(item.label,item.lineID,languageNumber);}
    // The verb shown before the selected item's name, as in "Use Rusty key".
    public string GetHotspotPrefixLabel(InvItem item,int languageNumber)
    {return RuntimeLanguages.Translate(hotspotPrefix,hotspotPrefixLineID,languageNumber)+" "+GetLabel(item,languageNumber);}
}
public class CursorIconBase{public Texture texture;}
public class CursorIcon:CursorIconBase{public int id;public string label;public int lineID=-1;}
public class CursorManager
{
    public List<CursorIcon> cursorIcons=new List<CursorIcon>();
    public string GetLabelFromID(int _ID,int languageNumber)
    {CursorIcon icon=cursorIcons.Find(i=>i.id==_ID);return icon==null?"":RuntimeLanguages.Translate(icon.label,icon.lineID,languageNumber);}
}
public class ButtonDialog{public string label;public int lineID=-1;}
public class Conversation
{
    public List<ButtonDialog> options=new List<ButtonDialog>();
    public string GetOptionName(int slot)
    {ButtonDialog option=options[slot];return GlobalVariables.ConvertTokens(RuntimeLanguages.Translate(option.label,option.lineID,Options.GetLanguage()));}
}
public enum ResultAction{Continue,Skip}
public class ActionEnd{public int skipAction;}
public class Action:ScriptableObject
{
    public ResultAction endAction;public int skipAction;public Action skipActionActual;
    // The skip goes to its target's index when the list holds the target, else to skipAction.
    public ActionEnd End(List<Action> actions)
    {
        ActionEnd end=new ActionEnd{skipAction=skipAction};
        if(skipActionActual!=null&&actions.Contains(skipActionActual))end.skipAction=actions.IndexOf(skipActionActual);
        return end;
    }
}
public class ActionSpeech:Action
{
    public Char speaker;public string messageText;public int lineID=-1;public bool isBackground;
    public void StartSpeech()
    {int language=Options.GetLanguage();KickStarter.dialog.StartDialog(speaker,RuntimeLanguages.Translate(messageText,lineID,language),isBackground,lineID,false);}
}
public class Menu:ScriptableObject
{
    public string title;public List<MenuElement> elements=new List<MenuElement>();public Texture backgroundTexture;public bool useUnityUI;
    public bool IsUnityUI(){return useUnityUI;}
    // Refreshes what each visible element shows.
    public void Recalculate(){foreach(MenuElement element in elements)if(element.isVisible)element.PreDisplay(0,Options.GetLanguage(),false);}
    // Builds the Unity UI toggles and links their gamepad navigation in element order.
    public void LoadUnityUI()
    {
        if(!useUnityUI)return;
        Toggle previous=null;
        foreach(MenuElement element in elements)
        {
            MenuToggle toggle=element as MenuToggle;
            if(toggle==null)continue;
            if(toggle.uiToggle==null)toggle.uiToggle=new GameObject(title+"/"+toggle.title).AddComponent<Toggle>();
            if(previous!=null)
            {
                Navigation up=previous.navigation;up.selectOnDown=toggle.uiToggle;previous.navigation=up;
                Navigation down=toggle.uiToggle.navigation;down.selectOnUp=previous;toggle.uiToggle.navigation=down;
            }
            previous=toggle.uiToggle;
        }
    }
}
public class MenuElement
{
    public string title;public int ID;public int lineID=-1;public string label;public Font font;
    public bool isVisible=true;public bool isClickable=true;public Texture backgroundTexture;public Texture highlightTexture;
    // What PreDisplay leaves to be drawn, and the font the last Display drew with.
    public string displayText;public Font drawnFont;
    public string TranslateLabel(string _label,int languageNumber){return RuntimeLanguages.Translate(_label,lineID,languageNumber);}
    public virtual void PreDisplay(int _slot,int languageNumber,bool isActive){displayText=TranslateLabel(label,languageNumber);}
    // IMGUI draws the text with the style's font, which is asked for the characters.
    protected void Draw(GUIStyle style,string text){drawnFont=style.font;style.font.RequestCharactersInTexture(text,style.font.fontSize,FontStyle.Normal);}
}
public class MenuLabel:MenuElement
{
    public override void PreDisplay(int _slot,int languageNumber,bool isActive){displayText=GetLabel(_slot,languageNumber);}
    public string GetLabel(int slot,int languageNumber){return GlobalVariables.ConvertTokens(TranslateLabel(label,languageNumber));}
    public void Display(GUIStyle _style,int _slot,float zoom,bool isActive){Draw(_style,GetLabel(_slot,Options.GetLanguage()));}
}
public class MenuToggle:MenuElement
{
    public Toggle uiToggle;public bool isOn;public string onText="On";public string offText="Off";public int onTextLineID=-1;public int offTextLineID=-1;
    public override void PreDisplay(int _slot,int languageNumber,bool isActive){displayText=GetLabel(_slot,languageNumber);}
    public string GetLabel(int _slot,int languageNumber)
    {return TranslateLabel(label,languageNumber)+" : "+(isOn?RuntimeLanguages.Translate(onText,onTextLineID,languageNumber):RuntimeLanguages.Translate(offText,offTextLineID,languageNumber));}
    public void Display(GUIStyle _style,int _slot,float zoom,bool isActive){Draw(_style,GetLabel(_slot,Options.GetLanguage()));}
}
public class MenuButton:MenuElement
{
    public string hotspotLabel;public int hotspotLabelID=-1;
    public string GetHotspotLabel(int languageNumber){return RuntimeLanguages.Translate(hotspotLabel,hotspotLabelID,languageNumber);}
    public void Display(GUIStyle _style,int _slot,float zoom,bool isActive){Draw(_style,TranslateLabel(label,Options.GetLanguage()));}
}
public class MenuCrafting:MenuElement
{
    public List<InvItem> items=new List<InvItem>();
    public string GetLabel(int slot,int languageNumber)
    {if(slot>=items.Count)return "Empty";InvItem item=items[slot];return RuntimeLanguages.Translate(item.label,item.lineID,languageNumber);}
    public void Display(GUIStyle _style,int _slot,float zoom,bool isActive){Draw(_style,GetLabel(_slot,Options.GetLanguage()));}
}
public class JournalPage{public string text;public int lineID=-1;}
public class MenuJournal:MenuElement
{
    public List<JournalPage> pages=new List<JournalPage>();
    public string TranslatePage(int pageIndex,int languageNumber){JournalPage page=pages[pageIndex];return RuntimeLanguages.Translate(page.text,page.lineID,languageNumber);}
    public void Display(GUIStyle _style,int _slot,float zoom,bool isActive){Draw(_style,TranslatePage(_slot,Options.GetLanguage()));}
}
public class MenuGraphic:MenuElement{public CursorIconBase graphic;}
}
