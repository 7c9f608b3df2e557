/*
 * A reusable modal dialog. The full Show sets the title and message from localization keys, hides
 * Cancel for one-button dialogs, stores the two callbacks and plays a sound. Each button handler
 * runs its stored callback, if there is one, and then hides the dialog. OnBack is handled like
 * Cancel.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using GameDataManager;

public class GenericPopupScript : MonoBehaviour
{
	[SerializeField]
	private Localize title;
	[SerializeField]
	private Localize message;
	[SerializeField]
	private Button buttonOK;
	[SerializeField]
	private Button buttonCancel;
	[SerializeField]
	private Localize buttonOkCaption;
	[SerializeField]
	private Localize buttonCancelCaption;
	[SerializeField]
	private AudioClip displaySfx;
	[SerializeField]
	private GameObject blocker;

	/// <summary>
	/// These are replaced on every full Show. The parameterless Show keeps the previous callbacks
	/// and text.
	/// </summary>
	Action onButtonOKClick;
	Action onButtonCancelClick;
	
	public void OnButtonOKClick()
	{
		if (onButtonOKClick != null)
		{
			onButtonOKClick();
		}

		Hide ();
	}

	public void OnButtonCancelClick()
	{
		if (onButtonCancelClick != null)
		{
			onButtonCancelClick();
		}

		Hide ();
	}

	public void Show()
	{
		gameObject.SetActive (true);
	}

	public void Show(string _title, string _message, bool oneButtonOnly, Action onBtnOK, Action onBtnCancel)
	{
		gameObject.SetActive (true);

		title.UpdateWithNewKey (_title);
		message.UpdateWithNewKey (_message);

		// Only Cancel is toggled; OK stays visible in both modes.
		buttonCancel.gameObject.SetActive (oneButtonOnly == false);

		onButtonOKClick = onBtnOK;
		onButtonCancelClick = onBtnCancel;

		AudioManager.instance.PlaySingle(displaySfx, 1, 1f);
	}

	public void SetOkButtonText( string text )
	{
		buttonOkCaption.UpdateWithNewKey( text );
	}

	public void SetCancelButtonText( string text )
	{
		buttonCancelCaption.UpdateWithNewKey( text );
	}

	public void Hide()
	{
		gameObject.SetActive (false);
	}

	/// <summary>
	/// Back behaves like Cancel, so the cancel callback runs even when the Cancel button is hidden.
	/// </summary>
	public void OnBack()
	{
		OnButtonCancelClick ();
	}
}
