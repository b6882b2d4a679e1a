/*
 * Shows a named child panel last among its siblings, so on top, and toggles the progress object.
 */
using UnityEngine;

public class Core : MonoBehaviour
{
    public GameObject progress;

    public void DisplayPanel(string name)
    {
        Transform panel = transform.Find(name);
        panel.gameObject.SetActive(true);
        panel.SetAsLastSibling();
    }

    public void SetProgress(bool show)
    {
        progress.SetActive(show);
    }
}
