/*
 * A selectable start position that sets up a tutorial arrow for its tile. Init resets it to
 * unselected with the arrow shown, ToggleSelect hides the arrow while selected, and Hide and Show
 * switch the arrow and this object together.
 */
using UnityEngine;
using UnityEngine.UI;

public class StartPosScript : MonoBehaviour {
	public enum EStartPosID {
		None = -1,
		StartPos1,
		StartPos2,
	}

	[SerializeField]
	TutorialArrowScript arrow;

	[SerializeField]
	BaseTileScript tile;

	bool selected;

	[SerializeField]
	EStartPosID startPosID;

	public bool IsArrowActive { get { return arrow.gameObject.activeSelf; } }
	public EStartPosID StartPosID { get { return startPosID; } }


	public void Init() {
		selected = false;
		arrow.Setup(tile);					
		arrow.Show();
	}
	
	public void ToggleSelect() {
		// Each call flips the state, so two calls restore the arrow.
		selected = !selected;
		if (selected) {
			arrow.Hide();
		} else {
			arrow.Show();
		}
	}

	public void Hide() {
		arrow.Hide();
		gameObject.SetActive(false);
	}

	public void Show() {
		arrow.Show();
		gameObject.SetActive(true);
	}
}
