/*
 * The chat screen for one chat, selected by assigning quid. Start builds three TetraNetwork
 * helpers, one each for polling, sending and the initialization check. It then starts getMessages,
 * which reschedules itself every 3 s. Polling only posts once VerifyIfInitialized has had a
 * positive answer. Each XML reply is merged into the messages list and into message objects cloned
 * from messageGO, ordered as the server lists them. SetLastVisibleElement then records which
 * message is on screen, and that value is sent on the next poll. Changing quid clears everything
 * and repeats the initialization check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TMPro;
using UnityEngine;


public class PanelChat : MonoBehaviour
{
    /// <summary>
    /// Client-side copy of one server message plus the UI object that shows it. Status -1 is shown
    /// as still encoding.
    /// </summary>
    public class Msg 
    {
        public string quid = "";
        public string login = "";
        public string txt = "";
        public int status;
        public int order;
        public Message messageScript;
    }

    public Core core;
    public Sounds sounds;
    public GameObject progressbar; 
    public GameObject panelKey;
    public TMP_Text headlineText;
    public TMP_Text quidText;
    public TMP_InputField messageInputField;
    public TMP_Text loginText;
    /// <summary>
    /// Each TetraNetwork instance has a single OnDone/OnError pair, so each kind of request uses
    /// its own instance. This keeps replies from being routed to the wrong handler.
    /// </summary>
    TetraNetwork tetraNetworkInitialized;

    bool isInitialized, isBrowserOpened;

    public List<Msg> messages;

    string quidTmp, nameTmp;
    public Transform content;
    /// <summary>
    /// Name of the lowest message object whose top edge lies inside the content area. It is set by
    /// SetLastVisibleElement and posted as visibleQuid on each poll.
    /// </summary>
    public string visibleMessageQuid;
    string loginTmp;
    public string password; 

    public GameObject messageGO; //message_template
    public GameObject passwordbutton;
    public PanelPassword panelPassword;

    TetraNetwork tetraNetworkData, tetraNetworkMessage;

    void Start()
    {
        Reload();
        // The first poll is delayed 3 s. After that, getMessages reschedules itself.
        Invoke("getMessages", 3f);
    }

    public string quid
    {
        get => quidTmp;

        set
        {
            // A new quid, or an empty one, wipes the message list and the per-chat credentials.
            // Setting the same non-empty quid again only brings the panel forward and refreshes
            // the labels.
            if (quidTmp != value || value == "")
            {
                ClearMessages();
            }

            if (quidTmp != value || value == "")
            {
                isInitialized = false;
                login = "";
                password = "";
                // Assigned before VerifyIfInitialized, because that method reads quid for its
                // request. Without this line the check would be sent for the previous chat.
                quidTmp = value;
                panelKey.SetActive(false);
                if (value != null && value != "")
                {
                    VerifyIfInitialized();

                }
                 
                headlineText.gameObject.SetActive(false);
                passwordbutton.SetActive(false);
                quidText.gameObject.SetActive(false); 


            }

            quidTmp = value;
            // Moves the panel to the end of its parent's children, which draws it above its
            // siblings in a Unity UI canvas.
            transform.SetAsLastSibling();

            quidText.text = value; 

            if (value != null && value != "")
            {
                quidText.gameObject.SetActive(true); 
            }            

            if (chatName != null && chatName!="")
            {
                headlineText.gameObject.SetActive(true);
            }
        }
    }

    public string chatName
    {
        get => nameTmp;
        set
        {
            nameTmp = value;
            // Line breaks are removed so that a multi-line name stays on the single headline row.
            headlineText.text = nameTmp.Replace("\r","").Replace("\n","");
            if (value != null && value != "")
            {
                headlineText.gameObject.SetActive(true);
            }
        }
    }
    public string login
    {
        get => loginTmp;
        set
        {
            loginTmp = value;
            // An empty login is displayed as "Unknown says:".
            loginText.text = (loginTmp != "" ? loginTmp : "Unknown") + " says:";
        }
    }


    /// <summary>
    /// The three objects created here are never destroyed in this class, so each extra call to
    /// Reload adds another set of helpers and handlers.
    /// </summary>
    public void Reload()
    {
        tetraNetworkData = new GameObject().AddComponent<TetraNetwork>();
        tetraNetworkMessage = new GameObject().AddComponent<TetraNetwork>();
        tetraNetworkInitialized = new GameObject().AddComponent<TetraNetwork>();

        tetraNetworkData.OnDone += OnDataDone;
        tetraNetworkData.OnError += OnDataError;

        tetraNetworkMessage.OnDone += OnMessageDone;
        tetraNetworkMessage.OnError += OnMessageError;

        tetraNetworkInitialized.OnDone += OnDoneInitialized;
        tetraNetworkInitialized.OnError += OnErrorInitialized;
    }



    public void SendMessage()
    { 
        
        try
        {
            // Without a verified login, nothing is sent and the user is sent to the password panel
            // instead.
            if(login == "")
            {
                core.DisplayPanel("PasswordPanel"); 
                return;
            }

            if(messageInputField.text == "")
            {
                return;
            }
            List<TetraNetwork.UrlParameters> parameters = new List<TetraNetwork.UrlParameters>();

            parameters.Add(new TetraNetwork.UrlParameters { name = "message", value = messageInputField.text });
            parameters.Add(new TetraNetwork.UrlParameters { name = "chatQuid", value = quid });
            parameters.Add(new TetraNetwork.UrlParameters { name = "token", value = PlayerPrefs.GetString("token") });

            // The current time is added to the URL so that each request has a distinct address.
            // The input is cleared and the sound is played as soon as the post starts, without
            // waiting for the reply.
            tetraNetworkMessage.PostUrl("/Tetra/?time=" + DateTime.Now.ToString(), parameters);
            messageInputField.text = "";
            sounds.PlaySend();
        }
        catch (Exception e)
        {
            Debug.LogError("Exception: " + e.Message);
        }
    }


    public void getMessages()
    {
        try
        {
            // Skipped until a chat is selected and the server has reported it as initialized. The
            // reschedule below still runs, so polling continues regardless.
            if (quid != null && quid != "" && isInitialized)
            {

                List<TetraNetwork.UrlParameters> parameters = new List<TetraNetwork.UrlParameters>();
                parameters.Add(new TetraNetwork.UrlParameters { name = "chatQuid", value = quid });
                parameters.Add(new TetraNetwork.UrlParameters { name = "visibleQuid", value = visibleMessageQuid });
                parameters.Add(new TetraNetwork.UrlParameters { name = "password", value = password });
                parameters.Add(new TetraNetwork.UrlParameters { name = "token", value = PlayerPrefs.GetString("token") });

                tetraNetworkData.PostUrl("/Chat/IndexOfflineClient?time=" + DateTime.Now.ToString(), parameters);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Exception: " + e.Message);
        }

        // Sits outside the try block, so an exception while building the request does not stop the
        // 3 s polling loop.
        Invoke("getMessages", 3f);
    }

    public void OnDataDone(string xmlBody)
    {
        StartCoroutine(OnDataDoneIE(xmlBody));
    }

    /// <summary>
    /// The body is parsed as a sequence of message elements. Each one is assumed to contain, in
    /// order, children for quid, login, text, status and order. A message whose quid already exists
    /// is updated; a new one gets a fresh object. Either way, it is placed at the position the
    /// server listed it. The try block contains no yield because C# does not allow yield return
    /// inside a try that has a catch, which is why the only yield comes after it.
    /// </summary>
    public IEnumerator OnDataDoneIE(string xmlBody)
    {
        try
        {
            if (messages == null)
            {
                messages = new List<Msg>();
            }

            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;

            string messageQuid = "";

            int order = 0;
            int status = 0;
            int messageIndex = -1;
            Msg newMessage=null;
            GameObject newGO;

            int siblingIndex = 0;
            bool first = true;

            // Span elements are removed before parsing. The fragment is then wrapped in a single
            // messages root so that a body with several top-level message elements is still valid
            // XML.
            xmlBody = Regex.Replace(xmlBody, @"<span(.*?)</span>", string.Empty, RegexOptions.Compiled);

            xml.LoadXml("<messages>" + xmlBody + "</messages>");
            foreach (XmlNode node in xml.SelectNodes("//messages/message"))
            {
                XmlNode e_quid = node.FirstChild;
                XmlNode e_login = e_quid.NextSibling;
                XmlNode e_text = e_login.NextSibling;
                XmlNode e_status = e_text.NextSibling;
                XmlNode e_order = e_status.NextSibling;

                // An unparsable status or order leaves the value at 0.
                int.TryParse(e_status.InnerText, out status);
                int.TryParse(e_order.InnerText, out order);

                // The "en_" prefix is removed, so a quid with and without it counts as the same
                // message in getMessageIndex.
                messageQuid = e_quid.InnerText.Replace("en_", "");

                messageIndex = getMessageIndex(messageQuid);

                // Only the first message in the reply is checked. If it differs from the quid
                // stored under this chat's key in PlayerPrefs, the incoming sound plays, and then
                // the stored value is replaced.
                if(first && transform.GetSiblingIndex()!=0)
                {
                    if(PlayerPrefs.GetString(quidTmp) != messageQuid)
                    {
                        sounds.PlayIncoming();
                    }                        
                    PlayerPrefs.SetString(quidTmp, messageQuid);
                }
                first = false;

                if (messageIndex == -1)
                {
                    // Objects are cloned from the messageGO template and placed beside it under
                    // the same parent. The clone is named after the quid so that ClearMessages and
                    // SetLastVisibleElement can identify it.
                    newMessage = new Msg { quid = messageQuid, login = e_login.InnerText, txt = e_text.InnerText, status = status, order = order };

                    newGO = Instantiate(messageGO);
                    newGO.name = messageQuid;
                    newGO.transform.parent = messageGO.transform.parent;

                    newGO.transform.localScale = new Vector3(1f, 1f, 1f);

                    newGO.GetComponent<RectTransform>().SetSiblingIndex(siblingIndex);
                    newGO.SetActive(true);

                    newMessage.messageScript = newGO.GetComponent<Message>();
                    // The last argument marks messages whose login matches the current user as own
                    // messages.
                    newMessage.messageScript.Add(newMessage.quid, newMessage.txt, newMessage.login, newMessage.status == -1, status, login == newMessage.login);

                    messages.Add(newMessage);


                    // The password button and the quid label follow the status of the most
                    // recently processed message. The button is shown unless the status is 1.
                    passwordbutton.SetActive(status != 1);
                    quidText.gameObject.SetActive(status == 1 || status == -1);
                }
                else
                {
                    messages[messageIndex].quid = messageQuid;
                    messages[messageIndex].login = e_login.InnerText;
                    messages[messageIndex].txt = e_text.InnerText;
                    messages[messageIndex].status = status;
                    messages[messageIndex].order = order;
                    quidText.gameObject.SetActive(status == 1 || status == -1);

                    passwordbutton.SetActive(quidText.gameObject.activeSelf==false);

                    // Repositioning existing objects by siblingIndex keeps the on-screen order
                    // equal to the order of the reply.
                    messages[messageIndex].messageScript.GetComponent<RectTransform>().SetSiblingIndex(siblingIndex);
                }

                siblingIndex++;
            }

            // Every known message is pushed to its object, not only the ones in this reply.
            // UpdateMessage starts the decoding animation when a text changes from its encoded
            // form.
            if (messages != null)
            {
                foreach (Msg message in messages)
                {
                    message.messageScript.UpdateMessage(message.txt, message.status == -1, message.status, login == message.login);
                }
            }

            SetLastVisibleElement();
        }
        catch (Exception e)
        {
            Debug.LogError("Exception: " + e.Message);
        }

        yield return null;
    }

    public void OnDataError(string res)
    {

    }

    public void OnMessageDone(string res)
    {
    }

    public void OnMessageError(string res)
    {
    }

    /// <summary>
    /// Scans from the end and returns the last entry with this quid. It returns -1 when the list is
    /// null or has no match.
    /// </summary>
    int getMessageIndex(string quid)
    {
        if (messages == null) return -1;
        for (int i = messages.Count - 1; i > -1; i--)
        {
            if (messages[i].quid == quid)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Active children are hidden and renamed straight away, so they disappear this frame and are
    /// skipped by SetLastVisibleElement. Inactive children are left untouched. The actual Destroy
    /// calls happen one frame later in DeleteOldIE.
    /// </summary>
    public void ClearMessages()
    {
        messages = new List<Msg>();

        foreach (RectTransform child in content.transform)
        {
            if (child.gameObject.activeSelf)
            {
                child.gameObject.SetActive(false);
                child.name = "toDelete";
            }
        }
        StartCoroutine(DeleteOldIE());
    }

    public IEnumerator DeleteOldIE()
    {
        yield return null;
        foreach (RectTransform child in content.transform)
        {
            if(child.name == "toDelete")
            {
                Destroy(child.gameObject);
            }
        }
        yield return null;
    }


    public void PasswordChat()
    {
        // The handler is removed again in OnPasswordOK, so each opening of the panel delivers one
        // result.
        panelPassword.OnOK += OnPasswordOK;
        panelPassword.gameObject.SetActive(true);
    }

    public void OnPasswordOK(string res)
    {
        panelPassword.OnOK -= OnPasswordOK;
        // A cancelled dialog keeps the previous password.
        if (res != "CANCEL") {
            password = res;
        }
    }



    /// <summary>
    /// Picks, among active children whose top edge is above world Y 0 and below the top of content,
    /// the one with the smallest top Y. Its name becomes visibleMessageQuid. If no child qualifies,
    /// the previous value is kept.
    /// </summary>
    public void SetLastVisibleElement()
    {
        try
        {
            Vector3[] v = new Vector3[4];
            Vector3[] vContent = new Vector3[4];
            content.GetComponent<RectTransform>().GetWorldCorners(vContent);
            var maxY = Mathf.Max(vContent[0].y, vContent[1].y, vContent[2].y, vContent[3].y);

            float maxYResult = 10000000f;


            foreach (RectTransform child in content.transform)
            {
                if (child.gameObject.activeSelf)
                {
                    child.GetWorldCorners(v);
                    var maxYnow = Mathf.Max(v[0].y, v[1].y, v[2].y, v[3].y);

                    if (maxYnow > 0 && maxYnow < maxY)
                    {
                        if (maxYnow < maxYResult)
                        {
                            maxYResult = maxYnow;
                            visibleMessageQuid = child.name;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Exception: " + e.Message);
        }
        
    }

    void Update()
    {
        // The progress bar shows while content has fewer than two children.
        progressbar.SetActive(content.childCount<2);

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Application.Quit();
        }
    }


    void VerifyIfInitialized()
    {
        try
        {
            List<TetraNetwork.UrlParameters> parameters = new List<TetraNetwork.UrlParameters>();
            parameters.Add(new TetraNetwork.UrlParameters { name = "quid", value = quid });
            parameters.Add(new TetraNetwork.UrlParameters { name = "parameter", value = "initialized" });
            tetraNetworkInitialized.PostUrl("/Chat/Status?time=" + DateTime.Now.ToString(), parameters);
        }
        catch (Exception e)
        {
            Debug.LogError("Exception: " + e.Message);
        }
    }

    /// <summary>
    /// Any reply containing the character '1' counts as initialized. In that case pending retries
    /// are cancelled and a fresh check is scheduled 30 s later, so the state is re-verified
    /// periodically. Any other reply shows the key panel and retries after 15 s.
    /// </summary>
    public void OnDoneInitialized(string val)
    {
        if (val.IndexOf("1") > -1)
        {
            isInitialized = true;
            panelKey.SetActive(false);
            CancelInvoke("CheckKeyAgain");
            CancelInvoke("VerifyIfInitialized");
            Invoke("VerifyIfInitialized", 30);
        } else
        {
            if (!isBrowserOpened)
            {
                panelKey.SetActive(true);
                Invoke("CheckKeyAgain", 15);
            }
        }
    }

    public void CheckKeyAgain()
    {
        VerifyIfInitialized();
    }

    public void OnErrorInitialized(string val)
    {
        // Network errors are treated the same as a "not initialized" reply, so retries continue.
        OnDoneInitialized("0");
    }

    public void EnterKey()
    {
        // Opens the initialization page for this chat in the system browser. The status is picked
        // up by the scheduled re-checks.
        Application.OpenURL(tetraNetworkInitialized.baseDomain+"/Tetra/Ini?quid=" +quid);
    }

    public void CancelKey()
    {
        core.DisplayPanel("PanelChats");
    }

    private void OnDisable()
    {
        try
        { 
            this.gameObject.SetActive(true);
        } catch
        {

        }       
    }

}
