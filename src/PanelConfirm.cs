/*
 * A modal confirm panel. Show sets the text, and the OK and Cancel buttons report "OK" or "CANCEL"
 * through OnOK and then hide the panel. OnOK needs a subscriber before either button is pressed,
 * otherwise invoking the empty event throws.
 */
using TMPro;
using UnityEngine;

public class PanelConfirm : MonoBehaviour
{
    public delegate void TriggerOnDoneEventHandler(string res);
    public event TriggerOnDoneEventHandler OnOK;
    public TMP_Text messageText;
   
    public void Show(string message)
    {
        messageText.text = message;
    }

    public void OK()
    {
        OnOK("OK");
        gameObject.SetActive(false);
    }

    public void Cancel()
    {
        OnOK("CANCEL");
        gameObject.SetActive(false);
    }
}
