/*
 * A login panel that checks a login and password for the chat currently shown in panelChat.
 * VerifyLogin posts them to /Password, and the reply arrives in OnDone or OnError. On success,
 * both values are copied into panelChat, which unlocks sending there, and the chat panel is shown
 * again. On failure, an error line is displayed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class PanelLoginPassword : MonoBehaviour
{
    public Core core;
    public PanelChat panelChat;
    public TMP_Text messageText;
    public TMP_InputField loginInputField;
    public TMP_InputField passwordInputField;
    TetraNetwork tetraNetwork; 

    void Start()
    {
        tetraNetwork = new GameObject().AddComponent<TetraNetwork>();
        tetraNetwork.OnDone += OnDone;
        tetraNetwork.OnError += OnError;
    }

    private void OnEnable()
    {
        // Each time the panel opens, any previous error text is cleared.
        ShowError("");
    }
 
    public void ShowError(string message)
    {
        // An empty message hides the error label instead of showing a blank line.
        messageText.gameObject.SetActive(message!="");
        messageText.text = message;
    }

    public void OK()
    {
        core.DisplayPanel("PanelChat");
    }

    public void Cancel()
    {
        core.DisplayPanel("PanelChat");
    }


    public void VerifyLogin()
    {
        try
        { 
            // A blank login sends nothing.
            if (loginInputField.text != "")
            {
                    List<TetraNetwork.UrlParameters> parameters = new List<TetraNetwork.UrlParameters>();
                    parameters.Add(new TetraNetwork.UrlParameters { name = "quid", value = panelChat.quid });
                    parameters.Add(new TetraNetwork.UrlParameters { name = "login", value = loginInputField.text });
                    parameters.Add(new TetraNetwork.UrlParameters { name = "password", value = passwordInputField.text });
                    tetraNetwork.PostUrl("/Password", parameters);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Exception: " + e.Message);
        }
    }

    public void OnDone(string val)
    {
        // Success is any reply containing the character '1' anywhere, for example "1" or "10".
        if (val.IndexOf("1") > -1)
        {
            panelChat.login = loginInputField.text;
            panelChat.password = passwordInputField.text;
            core.DisplayPanel("PanelChat");
            gameObject.SetActive(false);
        } else
        { 
            ShowError("Can not verify login or password!");
        }
    }

    public void OnError(string val)
    {
        ShowError("Can not verify password!");
    }



}
