// Stand-in for the game's save-slot menu: SaveSlotMenu, its slot rows and the plain UI label and button they use.
// OnEnable builds the rows for slots 0-4 once (clones of the template row) and refreshes them every time.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

// A UI text label.
public class SlotLabel : MonoBehaviour
{
    private string _text = "";

    public string text { get { return _text; } set { _text = value ?? ""; } }
}

// A UI button: onClick is this button's own event (a clone starts with no listeners).
public class SlotButton : MonoBehaviour
{
    private static readonly ConditionalWeakTable<SlotButton, UnityEvent> Events = new ConditionalWeakTable<SlotButton, UnityEvent>();

    /// <summary>
    /// Click in this stub invokes the listeners whatever the button's state, whereas Unity's UI
    /// Button ignores a press while it is inactive or not interactable.
    /// </summary>
    public UnityEvent onClick => Events.GetValue(this, _ => new UnityEvent());

    // Host side: a click.
    public void Click() { onClick.Invoke(); }
}

// One row of the menu.
public class SlotRow : MonoBehaviour
{
    private int slotIndex;
    private SlotLabel slotNumberLabel;
    private SlotLabel stateLabel;
    private SlotButton selectButton;
    private SlotButton deleteButton;

    // Host side.
    public int SlotIndex => slotIndex;
    public string Label => slotNumberLabel != null ? slotNumberLabel.text : "";
    public string State => stateLabel != null ? stateLabel.text : "";
    public void ClickSelect() { selectButton.Click(); }
    public void ClickDelete() { deleteButton.Click(); }

    internal int Index { get { return slotIndex; } set { slotIndex = value; } }
    internal SlotLabel NumberLabel => slotNumberLabel;
    internal SlotLabel StateLabel => stateLabel;
    internal SlotButton SelectButton => selectButton;
    internal SlotButton DeleteButton => deleteButton;

    internal void Setup(SlotLabel number, SlotLabel state, SlotButton select, SlotButton delete)
    {
        slotNumberLabel = number;
        stateLabel = state;
        selectButton = select;
        deleteButton = delete;
    }
}

public class SaveSlotMenu : MonoBehaviour
{
    private SlotRow templateRow;
    private SlotLabel wipeConsentContent;
    private GameObject wipeConsentPanel;
    private int queuedSlot;
    private SlotRow[] _rows;

    // Host side.
    public int QueuedSlot => queuedSlot;
    public string WipeConsentText => wipeConsentContent != null ? wipeConsentContent.text : "";
    public bool WipeConsentOpen => wipeConsentPanel != null && wipeConsentPanel.activeSelf;

    // Every active row under the template's parent, the plug-in's own rows included.
    public List<SlotRow> Rows
    {
        get
        {
            var list = new List<SlotRow>();
            foreach (Transform child in templateRow.transform.parent)
            {
                SlotRow row = child.GetComponent<SlotRow>();
                if (row != null && row != templateRow && child.gameObject.activeSelf) list.Add(row);
            }
            return list;
        }
    }

    internal void Setup(SlotRow template, SlotLabel consent, GameObject consentPanel)
    {
        templateRow = template;
        wipeConsentContent = consent;
        wipeConsentPanel = consentPanel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        if (_rows == null)
        {
            _rows = new SlotRow[5];
            for (int i = 0; i < 5; i++)
            {
                SlotRow row = Instantiate(templateRow, templateRow.transform.parent);
                row.gameObject.name = "Slot Row " + (i + 1);
                row.Index = i;
                row.gameObject.SetActive(true);
                row.SelectButton.onClick.AddListener(() => SelectSlot(row.Index));
                row.DeleteButton.onClick.AddListener(() => ClearSlot(row.Index));
                _rows[i] = row;
            }
        }
        foreach (SlotRow row in _rows)
            UpdateSlotState(row, GameProgressSaver.GetSlotData(row.Index));
    }

    private void UpdateSlotState(SlotRow row, SlotData data)
    {
        row.NumberLabel.text = "SLOT " + (row.Index + 1);
        string state = data != null && data.exists ? data.lastLevel : "EMPTY";
        if (row.Index == GameProgressSaver.currentSlot) state += " (SELECTED)";
        row.StateLabel.text = state;
    }

    private void SelectSlot(int slot)
    {
        GameProgressSaver.SetSlot(slot);
        ReloadMenu();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearSlot(int slot)
    {
        queuedSlot = slot;
        wipeConsentContent.text = "Are you sure you want to DELETE SLOT " + (slot + 1) + "?";
        wipeConsentPanel.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConfirmWipe()
    {
        GameProgressSaver.WipeSlot(queuedSlot);
        wipeConsentPanel.SetActive(false);
        ReloadMenu();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReloadMenu()
    {
        gameObject.SetActive(false);
        gameObject.SetActive(true);
    }

    // Host side: the wipe dialog's confirm button.
    public void PressConfirmWipe() { ConfirmWipe(); }
}
