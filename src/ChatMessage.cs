/*
 * Makes a button pass its fixed message text to onClick when pressed; ChatController subscribes to
 * that callback for each preset.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ChatMessage : MonoBehaviour
{

	[SerializeField] private string message;

	public System.Action<string> onClick = (a) => { };

    private void Start() {
        Button button = GetComponent<Button>();
        button.onClick.AddListener(OnClick);
    }

    public void OnClick() {
        onClick(message);
    }
}
