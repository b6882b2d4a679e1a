/*
 * Runs the chat scripts end to end against an in-process ChatServer on a free port. The
 * constructor starts the server, stores its address and a token in PlayerPrefs, captures the
 * console, resets the player loop, builds the scene and runs one frame; Dispose stops the server.
 * Tests call the scripts' public methods, run frames through RunUntil until the scene or the
 * counted console lines reach the expected state, then assert on both.
 */
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test builds the start's scene against the server replacement, started on a free port, and runs frames.
public class ChatTests : IDisposable
{
    const string Team = "11111111-1111-1111-1111-111111111111", Uninitialized = "22222222-2222-2222-2222-222222222222";
    readonly HttpListener server;
    readonly string baseDomain;
    readonly StringWriter output = new();
    readonly Core core;
    readonly PanelChat chat;

    public ChatTests()
    {
        // Port 0 lets the system choose a free loopback port, which the probe gives up so the
        // server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = ChatServer.Start(port);
        baseDomain = $"http://127.0.0.1:{port}";
        // Written before the scene is built, so any script reading these keys finds the test
        // server and a member token.
        PlayerPrefs.SetString("baseDomain", baseDomain);
        PlayerPrefs.SetString("token", "alice-token");
        PlayerPrefs.SetString(Team, "");
        // The stubs report OpenURL, sound playback and each server request on the console, so
        // capturing it lets tests count those lines.
        Console.SetOut(output);
        // Clears objects, invokes and coroutines left in the static loop by the previous test.
        PlayerLoop.Reset();
        core = Scene.Build();
        PlayerLoop.Frame();
        chat = core.transform.Find("PanelChat").GetComponent<PanelChat>();
        chat.chatName = "Team";
    }

    public void Dispose() => server.Stop();

    static void RunUntil(Func<bool> done)
    {
        for (var until = DateTime.Now.AddSeconds(10); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < until, "timed out");
            PlayerLoop.Frame();
        }
    }

    int Count(string text)
    {
        // Split yields one more part than there are matches: "ab,cab" split on "ab" gives "", ",c"
        // and "", so 2. The lock keeps the server thread's writes out while the buffer is read.
        lock (Console.Out) return output.ToString().Split(text).Length - 1;
    }

    List<Transform> Messages() => chat.content.Cast<Transform>().Where(message => message.gameObject.activeSelf).ToList();
    static string RealText(Transform message) => message.Find("RealText").GetComponent<Text>().text;
    /// <summary>
    /// The last child of the canvas, the one drawn on top.
    /// </summary>
    string Front() => core.transform.Cast<Transform>().Last().name;

    [Fact]
    public async Task AnUninitializedChatShowsTheKeyPanelUntilItsKeyPageIsOpened()
    {
        chat.quid = Uninitialized;
        RunUntil(() => chat.panelKey.activeSelf);
        chat.EnterKey();
        var address = $"{baseDomain}/Tetra/Ini?quid={Uninitialized}";
        // The stub prints the address instead of opening a browser, so one printed line proves one
        // open.
        Assert.Equal(1, Count("OpenURL: " + address));
        // Requesting the key page marks the chat initialized on the server, which the next check
        // sees.
        await new HttpClient().GetAsync(address);
        chat.CheckKeyAgain();
        RunUntil(() => !chat.panelKey.activeSelf);
        chat.CancelKey();
        Assert.Equal("PanelChats", Front());
    }

    [Fact]
    public async Task MessagesArriveNewestFirstAndHiddenWithoutTheChatPassword()
    {
        chat.quid = Team;
        Assert.True(chat.headlineText.gameObject.activeSelf && chat.quidText.gameObject.activeSelf);
        Assert.Equal(("Team", Team), (chat.headlineText.text, chat.quidText.text));
        // The server masks every non-blank character with * when the chat password does not match,
        // and lists messages newest first.
        RunUntil(() => Messages().Count == 3 && RealText(Messages()[1]) == "**** * * * * *** **** ** *****");
        Assert.Equal(["alice:", "bob:", "alice:"], Messages().Select(m => m.Find("User").GetComponent<Text>().text));
        Assert.True(chat.passwordbutton.activeSelf);
        Assert.False(chat.panelKey.activeSelf);
        Assert.Equal(Messages()[2].name, chat.visibleMessageQuid);

        chat.getMessages();
        // Waits for the second poll of the message list; the short pause and one more frame let
        // its answer be handled.
        RunUntil(() => Count("POST /Chat/IndexOfflineClient") == 2);
        Thread.Sleep(100);
        PlayerLoop.Frame();
        Assert.Equal(1, Count("Play: incoming"));
        // A second member posts straight to the server, so the next poll brings a fourth message
        // and a second incoming sound.
        await new HttpClient().PostAsync(baseDomain + "/Tetra/", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["message"] = "Late again", ["chatQuid"] = Team, ["token"] = "bob-token" }));
        chat.getMessages();
        RunUntil(() => Messages().Count == 4);
        Assert.Equal(2, Count("Play: incoming"));
    }

    [Fact]
    public void TheChatPasswordTurnsTheMessagesClear()
    {
        chat.quid = Team;
        RunUntil(() => Messages().Count == 3 && RealText(Messages()[0]) == "*** *** ******");
        var panel = chat.panelPassword;
        chat.PasswordChat();
        PlayerLoop.Frame();
        panel.passwordInputField.text = "wrong";
        panel.SetPassword();
        Assert.True(core.progress.activeSelf);
        RunUntil(() => panel.messageText.text == "Incorect password!");
        Assert.True(panel.gameObject.activeSelf);
        Assert.False(core.progress.activeSelf);

        panel.passwordInputField.text = "open sesame";
        panel.SetPassword();
        RunUntil(() => chat.password == "open sesame");
        Assert.False(panel.gameObject.activeSelf);
        chat.getMessages();
        RunUntil(() => RealText(Messages()[0]).EndsWith(". ... network decoding"));
        RunUntil(() => RealText(Messages()[0]) == "See you there.");
        Assert.False(chat.passwordbutton.activeSelf);

        chat.PasswordChat();
        Assert.Equal("", panel.passwordInputField.text);
        // With the server stopped the request fails, and the panel stays open with the verify
        // error.
        server.Stop();
        panel.SetPassword();
        RunUntil(() => panel.messageText.text == "Can not verify password!");
        Assert.True(panel.gameObject.activeSelf);
        panel.Cancel();
        Assert.Equal("open sesame", chat.password);
        Assert.False(panel.gameObject.activeSelf);
    }

    [Fact]
    public void ThePasswordPanelFillsInThePasswordOfTheOpenChat()
    {
        chat.quid = "4bc676a9-97ae-431c-b17d-5f52682acb2d";
        chat.PasswordChat();
        PlayerLoop.Frame();
        chat.panelPassword.SetPassword();
        RunUntil(() => chat.password == "PASSWORD_PLACEHOLDER");
    }

    [Fact]
    public void SendingWithoutLoginBringsUpTheLoginOfAMember()
    {
        chat.quid = Team;
        chat.SendMessage();
        var login = core.transform.Find("PasswordPanel").GetComponent<PanelLoginPassword>();
        Assert.Equal("PasswordPanel", Front());
        PlayerLoop.Frame();
        login.VerifyLogin();
        login.loginInputField.text = "alice";
        login.passwordInputField.text = "wrong";
        login.VerifyLogin();
        RunUntil(() => login.messageText.gameObject.activeSelf);
        Assert.Equal("Can not verify login or password!", login.messageText.text);

        login.passwordInputField.text = "alice-secret";
        login.VerifyLogin();
        RunUntil(() => !login.gameObject.activeSelf);
        Assert.Equal("alice says:", chat.loginText.text);
        Assert.Equal("PanelChat", Front());
        // Three VerifyLogin calls but two logged requests: one call sent nothing.
        Assert.Equal(2, Count("POST /Password "));
    }

    [Fact]
    public void ASentMessageComesBackAsTheUsersOwnUnderTheEncodingMask()
    {
        chat.quid = Team;
        chat.login = "alice";
        chat.SendMessage();
        chat.messageInputField.text = "Hello";
        chat.SendMessage();
        Assert.Equal("", chat.messageInputField.text);
        Assert.Equal(1, Count("Play: send"));
        // Each of the five letters of Hello becomes *, followed by the encoding note.
        RunUntil(() => Messages().Count == 4 && RealText(Messages()[0]) == "***** ... network encoding");
        Assert.False(Messages()[0].Find("Background").GetComponent<Image>().enabled);
        Assert.Equal(1, Count("POST /Tetra/ "));
    }

    [Fact]
    public void PanelConfirmHandsTheAnswerToItsSubscriber()
    {
        var confirm = core.transform.Find("PanelConfirm").GetComponent<PanelConfirm>();
        var answers = new List<string>();
        confirm.OnOK += answers.Add;
        foreach (var answer in new Action[] { confirm.OK, confirm.Cancel })
        {
            confirm.gameObject.SetActive(true);
            answer();
            Assert.False(confirm.gameObject.activeSelf);
        }
        Assert.Equal(["OK", "CANCEL"], answers);
    }

    [Fact]
    public void TheProgressBarTurnsUntilMessagesArriveAndEscapeQuits()
    {
        chat.quid = Team;
        var angle = chat.progressbar.transform.localRotation.eulerAngles.z;
        // The pause gives the next frame elapsed time, so the progress bar's angle differs from
        // the one read before.
        Thread.Sleep(20);
        PlayerLoop.Frame();
        Assert.True(chat.progressbar.activeSelf);
        Assert.NotEqual(angle, chat.progressbar.transform.localRotation.eulerAngles.z);
        RunUntil(() => Messages().Count == 3);
        PlayerLoop.Frame();
        Assert.False(chat.progressbar.activeSelf);
        // Frame runs the scripts' Update before clearing keysDown, so Escape is seen in exactly
        // this frame.
        Input.keysDown.Add(KeyCode.Escape);
        PlayerLoop.Frame();
        Assert.True(PlayerLoop.quit);
    }
}
