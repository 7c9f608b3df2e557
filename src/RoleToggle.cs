using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A role toggle that shows its role name on a shared label whenever it is switched on.
/// </summary>
public class RoleToggle : MonoBehaviour {
    [SerializeField]
    public Localize roleLabel;
    [SerializeField]
    private string roleText;

    /// <summary>
    /// Looks up the Toggle on each access, so the component must stay on this object.
    /// </summary>
    private Toggle toggle {
        get { return gameObject.GetComponent<Toggle>(); }
    }

    public bool IsOn {
        get { return toggle.isOn; }
        set { toggle.isOn = value; }
    }

    public void Start() {
        toggle.onValueChanged.AddListener(OnValueChanged);
        CustomEventTrigger trigger = GetComponent<CustomEventTrigger>();
        // Requires a CustomEventTrigger on the same object; without it Start throws.
        trigger.onTouchBegin += DoToggle;
    }

    private void DoToggle() {
        // A touch only switches the toggle on, never off, so one role in the group stays selected.
        if (!toggle.isOn) {
            toggle.isOn = !toggle.isOn;
        }
    }

    public void OnValueChanged(bool isOn) {
        if (isOn) {
            roleLabel.UpdateWithNewKey(roleText);
        }
    }

    public void SetupToggle(bool isOn, bool interactable, ToggleGroup toggleGroup) {
        // Set before joining the group, so a toggle left on outside it (pass and play) does not switch the other off.
        toggle.isOn = isOn;
        toggle.group = toggleGroup;
        toggle.interactable = interactable;
    }

}
