/*
 * A thin wrapper over UnityWebRequest. GetUrl and PostUrl add baseDomain in front of a relative
 * path and run the request as a coroutine on this object. The response body is then passed to
 * OnDone, or to OnError for network and HTTP errors. Each instance raises the same two events for
 * every request it makes, so callers keep one instance per kind of request.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class TetraNetwork : MonoBehaviour
{

    public string baseDomain = "https://messenger.example/";

    void Awake()
    {
        // A baseDomain stored in PlayerPrefs replaces the default. This runs in Awake, before any
        // caller on the same frame can post.
        baseDomain = PlayerPrefs.GetString("baseDomain", baseDomain);
    }

    public delegate void TriggerOnDoneEventHandler(string res);
    public event TriggerOnDoneEventHandler OnDone;
    public delegate void TriggerOnErrorEventHandler(string errMessage);
    public event TriggerOnErrorEventHandler OnError;

    public void GetUrl(string url)
    {
        StartCoroutine(GetUrlIE(baseDomain + url));
    }


    public void PostUrl(string url, List<UrlParameters> parameters)
    {
        StartCoroutine(PostUrlIE(baseDomain + url, parameters));
    }

    public IEnumerator GetUrlIE(string url)
    {
        using UnityWebRequest www = UnityWebRequest.Get(url);
        yield return www.SendWebRequest();

        if (www.isNetworkError || www.isHttpError)
        {
            Debug.Log(www.error);
            OnError(www.downloadHandler.text);
        }
        else
        {
            OnDone(www.downloadHandler.text);
        }
    }


    public IEnumerator PostUrlIE(string url, List<UrlParameters> parameters)
    {
        WWWForm formData = new WWWForm();
        foreach(UrlParameters parameter in parameters)
        {
            formData.AddField(parameter.name, parameter.value);
        }

        // Every POST also carries language=en, in addition to the caller's fields.
        formData.AddField("language", "en"); 

        using UnityWebRequest www = UnityWebRequest.Post(url, formData);
        yield return www.SendWebRequest();
        if (www.isNetworkError || www.isHttpError)
        {
            OnError(www.downloadHandler.text);
        }
        else
        {
            OnDone(www.downloadHandler.text);
        }

        yield return null;
    }


    public class UrlParameters
    {
        public string name, value;
    
    }
}
