// Stand-in for the game (Kerbal Space Program), not the game itself: popup dialogs and the toolbar
// (application launcher), only as far as the add-on uses them. Nothing is drawn: a dialog keeps its
// tree of items for the host to read (Texts) and click (Click).
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class DialogGUIBase
{
    public readonly List<DialogGUIBase> children = new List<DialogGUIBase>();

    internal IEnumerable<DialogGUIBase> Tree() => new[] { this }.Concat(children.SelectMany(c => c.Tree()));
}

public class DialogGUILabel : DialogGUIBase
{
    public string text;

    public DialogGUILabel(string message, bool expandW = false)
    {
        text = message;
    }
}

public class DialogGUIButton : DialogGUIBase
{
    public string text;
    public Callback onOptionSelected;

    public DialogGUIButton(string optionText, Callback onSelected, float w, float h, bool dismissOnSelect)
    {
        text = optionText;
        onOptionSelected = onSelected;
    }
}

public class DialogGUISpace : DialogGUIBase
{
    public DialogGUISpace(float space)
    {
    }
}

public class DialogGUIFlexibleSpace : DialogGUIBase
{
}

public class DialogGUIImage : DialogGUIBase
{
    public DialogGUIImage(Vector2 size, Vector2 position, Color tint, Texture image)
    {
    }
}

public class DialogGUIContentSizer : DialogGUIBase
{
    public DialogGUIContentSizer(ContentSizeFitter.FitMode widthMode, ContentSizeFitter.FitMode heightMode, bool useParentSize)
    {
    }
}

public class DialogGUILayoutBase : DialogGUIBase
{
    public DialogGUILayoutBase(DialogGUIBase[] options)
    {
        children.AddRange(options);
    }
}

public class DialogGUIHorizontalLayout : DialogGUILayoutBase
{
    public DialogGUIHorizontalLayout(params DialogGUIBase[] options) : base(options)
    {
    }
}

public class DialogGUIVerticalLayout : DialogGUILayoutBase
{
    public DialogGUIVerticalLayout(params DialogGUIBase[] options) : base(options)
    {
    }
}

public class DialogGUIScrollList : DialogGUIBase
{
    public DialogGUIScrollList(Vector2 size, bool hScroll, bool vScroll, DialogGUILayoutBase layout)
    {
        children.Add(layout);
    }
}

public class MultiOptionDialog
{
    public DialogGUIBase[] Options;

    public MultiOptionDialog(string name, string msg, string windowTitle, UISkinDef skin, Rect rct, params DialogGUIBase[] options)
    {
        Options = options;
    }
}

public class PopupDialog : MonoBehaviour
{
    /// <summary>Host side: the dialogs spawned and not yet dismissed.</summary>
    public static readonly List<PopupDialog> Open = new List<PopupDialog>();

    public MultiOptionDialog dialogToDisplay;

    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, MultiOptionDialog dialog,
        bool persistAcrossScenes, UISkinDef skin, bool isModal, string titleExtra)
    {
        PopupDialog popup = new GameObject().AddComponent<PopupDialog>();
        popup.dialogToDisplay = dialog;
        Open.Add(popup);
        return popup;
    }

    public void Dismiss() => Destroy(gameObject);

    private void OnDestroy() => Open.Remove(this);

    private IEnumerable<DialogGUIBase> Items() => dialogToDisplay.Options.SelectMany(o => o.Tree());

    /// <summary>Host side: every label's and button's text, in the order shown.</summary>
    public List<string> Texts() => Items()
        .Select(i => (i as DialogGUILabel)?.text ?? (i as DialogGUIButton)?.text).Where(t => t != null).ToList();

    /// <summary>Host side: clicks the first button that reads the words given, markup and brackets aside.</summary>
    public void Click(string words) => Items().OfType<DialogGUIButton>()
        .First(b => Regex.Replace(b.text, @"<[^>]*>|\[|\]", "") == words).onOptionSelected();
}
