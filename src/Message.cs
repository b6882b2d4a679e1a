/*
 * Displays one chat message and animates it while its text is being encoded or decoded. Add fills
 * the fields and starts Refresh on a 0.75 s repeat. UpdateMessage changes the fields on each poll,
 * and Refresh redraws from them. While isNetworkEncoding is true or networkDecode is still
 * positive, both text fields show a random binary mask instead of the real text. The colour and
 * background depend on status and on whether the message belongs to the current user.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Message : MonoBehaviour
{
    public Text messageMaskText;
    public Text messageRealText;
    public Text userText;

    public bool isNetworkEncoding;
    public string quid;
    public string message;
    public string login;

    public int status;
    public bool myMessage;

    string mask;
    /// <summary>
    /// Seconds of decoding animation left. It drops by 0.75 on each Refresh tick, so a value of 2.5
    /// masks four ticks (2.5, 1.75, 1.0, 0.25) before the real text appears.
    /// </summary>
    public float networkDecode;

    public void Add(string quid, string message, string login, bool isNetworkEncoding, int status, bool myMessage)
    {
        this.quid = quid;
        this.message = message;
        this.login = login;
        this.isNetworkEncoding = isNetworkEncoding;
        this.status = status;
        this.myMessage = myMessage;
        this.userText.text = login + ":";
        // Refresh is looked up by name, so renaming it silently stops all redraws. It runs
        // immediately, then every 0.75 s for the life of the object.
        InvokeRepeating("Refresh", 0f, 0.75f);

    }

    public void UpdateMessage(string message, bool isNetworkEncoding, int status, bool myMessage)
    {
        // A changed text that is no longer encoding starts a short decoding animation, so the
        // switch to the real text is animated. Unchanged text leaves networkDecode alone.
        if (this.message != message && isNetworkEncoding == false)
        {
            networkDecode = 2.5f;
        }
        this.message = message;
        this.isNetworkEncoding = isNetworkEncoding;
        this.status = status;
        this.myMessage = myMessage;
    }

    public void Refresh()
    {
        if (isNetworkEncoding || networkDecode > 0)
        {
            networkDecode -= 0.75f;
            mask = getEncodingMask();
            messageMaskText.text = mask;
            messageRealText.text = mask;
        } 
        else
        {
            messageMaskText.text = message;
            messageRealText.text = message;
        }

        // Only status 1 gets black text. Every other value, including -1 (encoding), is drawn
        // gray.
        if (status == 1)
        {
            messageRealText.color = UnityEngine.Color.black;
        }
        else
        {
            messageRealText.color = UnityEngine.Color.gray;
        }

        if (myMessage)
        {
            transform.Find("Background").GetComponent<Image>().enabled = false;
            // Set after the status colour, so the user's own messages are always gray, whatever
            // their status.
            messageRealText.color = UnityEngine.Color.gray;
        }
        else
        {
            transform.Find("Background").GetComponent<Image>().enabled = true;
        }
    }


    /// <summary>
    /// Keeps punctuation from specials and spaces in place and replaces every other character with
    /// a random 0 or 1. For example, "Hi, you" could become "01, 110 ... network decoding". A new
    /// mask is produced on every call, which makes the text flicker.
    /// </summary>
    string getEncodingMask()
    {
        string encodingMask = "";
        string specials = ",./?:'\\~][{}=-`!/*-+\"|@#$%^&*()";
        for (int i = 0; i < message.Length; i++)
        {
            if(specials.IndexOf(message.Substring(i, 1))> -1)
            {
                encodingMask += message.Substring(i, 1);
            } else
            {
                encodingMask += message.Substring(i, 1) == " " ? " " : UnityEngine.Random.Range(0f, 1f) < 0.5f ? "0" : "1";
            }
        }
        if(isNetworkEncoding)
        {
            encodingMask += " ... network encoding";
        } else
        {
            encodingMask += " ... network decoding";
        }
        return encodingMask;
    }
}
