/*
 * Keeps a confirm box and a progress bar whose state sits in read-only properties, and writes each
 * change as a console line through Debug.Log. The confirm box holds its callback until Close runs
 * or a click on a shown button label arrives.
 */
using UnityEngine;

namespace Default
{
    // With no renderer here, the box shows itself as a console line; the host hands it clicks by button label.
    public class DefaultConfirmBox
    {
        System.Action<bool> callback;
        string firstButton;
        string secondButton;

        public bool isShow { get; private set; }
        public string text { get; private set; }

        public void Show(string text, System.Action<bool> callback, string firstButton, string secondButton, bool showSecond)
        {
            this.text = text;
            this.callback = callback;
            this.firstButton = firstButton;
            // With showSecond false the second label is stored as null, so a click with the second
            // label is ignored.
            this.secondButton = showSecond ? secondButton : null;
            isShow = true;
            Debug.Log(string.Format("[ConfirmBox] {0}  [{1}]{2}", text, firstButton, showSecond ? "  [" + secondButton + "]" : ""));
        }

        public void Close()
        {
            isShow = false;
            callback = null;
        }

        public void OnClick(string button)
        {
            // The callback is copied before Close clears the field, so a callback that calls Show
            // again opens a fresh box that this click does not undo.
            System.Action<bool> clicked = callback;
            if (!isShow || (button != firstButton && button != secondButton))
            {
                return;
            }
            Close();
            // The result is true for the first button and false for the second: after
            // Show("Retry?", cb, "OK", "Cancel", true), OnClick("Cancel") calls cb(false).
            clicked(button == firstButton);
        }
    }

    public class DefaultProgressBar
    {
        public float progress { get; private set; }
        public string tip { get; private set; }

        public void UpdateProgress(float value)
        {
            progress = value;
            // The 0% format prints a fraction as a whole percent, so 0.25 logs as "25%".
            Debug.Log(string.Format("[ProgressBar] {0:0%}", value));
        }

        public void UpdateTip(string text)
        {
            tip = text;
            Debug.Log("[ProgressBar] " + text);
        }
    }
}
