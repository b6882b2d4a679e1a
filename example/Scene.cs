/*
 * Builds the chat interface as one tree under a Canvas object, sets every script's public
 * references to the objects they stand for and returns the Core component on that canvas. Panels
 * shown on demand, the message template and the global progress object start inactive.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The scene a Unity editor would hold: every object, and every public field wired as the scene wires it.
public static class Scene
{
    public static Core Build()
    {
        // Switched off while building: scripts under an inactive canvas get no Awake or OnEnable,
        // so none of them runs before its fields are set.
        var canvas = new GameObject("Canvas");
        canvas.SetActive(false);
        var core = canvas.AddComponent<Core>();
        Add<RectTransform>("PanelChats", canvas);

        var chat = Add<PanelChat>("PanelChat", canvas);
        chat.core = core;
        chat.headlineText = Add<TMP_Text>("Headline", chat.gameObject);
        chat.quidText = Add<TMP_Text>("Quid", chat.gameObject);
        chat.loginText = Add<TMP_Text>("Login", chat.gameObject);
        chat.messageInputField = Add<TMP_InputField>("MessageInput", chat.gameObject);
        chat.passwordbutton = Add<RectTransform>("PasswordButton", chat.gameObject).gameObject;
        chat.panelKey = Add<RectTransform>("PanelKey", chat.gameObject, false).gameObject;
        chat.progressbar = Add<RotateScript>("Progressbar", chat.gameObject).gameObject;
        chat.content = Add<RectTransform>("Content", chat.gameObject);
        // Inactive, so the vertical layout skips it; its height of 100 goes with each copy
        // Instantiate makes of it.
        var message = Add<Message>("message_template", chat.content.gameObject, false);
        message.GetComponent<RectTransform>().height = 100;
        Add<Image>("Background", message.gameObject);
        message.messageMaskText = Add<Text>("MaskText", message.gameObject);
        message.messageRealText = Add<Text>("RealText", message.gameObject);
        message.userText = Add<Text>("User", message.gameObject);
        chat.messageGO = message.gameObject;

        var login = Add<PanelLoginPassword>("PasswordPanel", canvas, false);
        login.core = core;
        login.panelChat = chat;
        login.messageText = Add<TMP_Text>("LoginMessage", login.gameObject);
        login.loginInputField = Add<TMP_InputField>("LoginInput", login.gameObject);
        login.passwordInputField = Add<TMP_InputField>("LoginPasswordInput", login.gameObject);

        chat.panelPassword = Add<PanelPassword>("PanelPassword", canvas, false);
        chat.panelPassword.core = core;
        chat.panelPassword.panelChat = chat;
        chat.panelPassword.messageText = Add<TMP_Text>("PasswordMessage", chat.panelPassword.gameObject);
        chat.panelPassword.passwordInputField = Add<TMP_InputField>("ChatPasswordInput", chat.panelPassword.gameObject);

        var confirm = Add<PanelConfirm>("PanelConfirm", canvas, false);
        confirm.messageText = Add<TMP_Text>("ConfirmMessage", confirm.gameObject);
        core.progress = Add<RotateScript>("Progress", canvas, false).gameObject;

        // Outside the canvas, so it is its own root object, and the screen printout, which walks
        // only the canvas, leaves it out.
        chat.sounds = new GameObject("Sounds").AddComponent<Sounds>();
        chat.sounds.audioSource = chat.sounds.gameObject.AddComponent<AudioSource>();
        chat.sounds.sendAudio = new AudioClip { name = "send" };
        chat.sounds.incommingAudio = new AudioClip { name = "incoming" };

        // Activation walks the whole tree once and wakes each script whose path is active; the
        // inactive panels and the template wait until they are shown.
        canvas.SetActive(true);
        return core;
    }

    /// <summary>
    /// Every new GameObject already carries a RectTransform, so Add&lt;RectTransform&gt; returns
    /// that one rather than a second; for other types GetComponent finds nothing and the component
    /// is added.
    /// </summary>
    static T Add<T>(string name, GameObject parent, bool active = true) where T : Component, new()
    {
        var gameObject = new GameObject(name);
        gameObject.transform.parent = parent.transform;
        gameObject.SetActive(active);
        return gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}
