/*
 * A dialog that asks for a chat password. SetPassword sends it to /Chat/Password for the quid of
 * the object named "PanelChat" and shows the global progress indicator. The reply clears the
 * indicator and either closes the dialog through OK or shows an error. The result reaches the
 * subscriber of OnOK, which PanelChat.PasswordChat adds, as the typed password or "CANCEL".
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class PanelPassword : MonoBehaviour
{
    public Core core;
    public PanelChat panelChat;
    TetraNetwork tetraNetworkData;
    public TMP_Text messageText;
    public TMP_InputField passwordInputField;
    public delegate void TriggerOnDoneEventHandler(string res);
    public event TriggerOnDoneEventHandler OnOK;

    void Start()
    {
        tetraNetworkData = new GameObject().AddComponent<TetraNetwork>();
        tetraNetworkData.OnDone += OnDataDone;
        tetraNetworkData.OnError += OnDataError;
        Invoke("getMessages", 3f);
    }

    private void OnEnable()
    {
        // For one specific chat quid the field is pre-filled. For every other chat it is cleared
        // each time the dialog opens.
        if(panelChat.quid == "4bc676a9-97ae-431c-b17d-5f52682acb2d")
        {
            passwordInputField.text = "PASSWORD_PLACEHOLDER";
        } else
        { 
         passwordInputField.text = "";
        }

    }

    public void SetPassword()
    {
        core.SetProgress(true);

        try
        {
            // The quid is looked up by object name rather than through the panelChat field, so the
            // chat object must be named "PanelChat" and be active.
            string quid = GameObject.Find("PanelChat").GetComponent<PanelChat>().quid;
            List<TetraNetwork.UrlParameters> parameters = new List<TetraNetwork.UrlParameters>();
            parameters.Add(new TetraNetwork.UrlParameters { name = "quid", value = quid });
            parameters.Add(new TetraNetwork.UrlParameters { name = "password", value = passwordInputField.text });

            tetraNetworkData.PostUrl("/Chat/Password", parameters);
        }
        catch (Exception e)
        {
            Debug.LogError("Exception: " + e.Message);
        }
    }



    public void OnDataDone(string res)
    {
        core.SetProgress(false);
         // A reply containing '1' anywhere is treated as accepted. Anything else keeps the dialog
         // open with an error.
         if (res.IndexOf("1") > -1)
        {
            OK();
        } else
        {
            messageText.text = "Incorect password!";
        }
    }

    public void OnDataError(string res)
    {
        core.SetProgress(false);
        messageText.text = "Can not verify password!";
    }


    public void Show(string message)
    { 
        messageText.text = message;
    }

    public void OK()
    {
        OnOK(passwordInputField.text);
        gameObject.SetActive(false);
    }

    public void Cancel()
    {
        OnOK("CANCEL");
        gameObject.SetActive(false);
    }

}
