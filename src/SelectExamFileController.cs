/*
 * Lists XML files in the working directory at startup and reports the chosen path through
 * ExamFileSelected. Several files produce one button each in the scroll content; exactly one is
 * reported directly, and none reports null.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.IO;

public class SelectExamFileController : MonoBehaviour
{
    public RectTransform scrollView;
    public RectTransform content;
    public Button itemButton;

    public event Action<string> ExamFileSelected;

    void Start()
    {
        StartCoroutine(RenderAudiometerFilesSelector());
    }

    IEnumerator RenderAudiometerFilesSelector()
    {
        RectTransform itemButtonRectTransform = itemButton.GetComponent<RectTransform>();

        var i = 0;
        var filePaths = Directory.GetFiles(@".", "*.xml");

        if (filePaths.Length > 1)
        {
            foreach (var file in filePaths)
            {
                var newButton = Instantiate(itemButton.gameObject);
                // Clones stack one button height below the template as i goes 0, 1, 2, so the
                // third file sits two heights down.
                newButton.transform.SetPositionAndRotation(itemButton.transform.position + new Vector3(0, -(itemButtonRectTransform.rect.height * i++)), Quaternion.identity);
                newButton.transform.SetParent(content);
                newButton.GetComponentInChildren<Text>().text = Path.GetFileName(file);
                // The foreach variable is fresh each iteration, so each listener reports its own
                // file.
                newButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    Debug.Log(file);
                    ExamFileSelected?.Invoke(file);
                });
            }

            // Content height covers all buttons, e.g. 4 files at height 30 gives 120.
            content.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 0, itemButtonRectTransform.rect.height * filePaths.Length);
            content.SetPositionAndRotation(new Vector3(0f, scrollView.transform.position.y), Quaternion.identity);
        }
        else if (filePaths.Length == 1)
        {
            ExamFileSelected?.Invoke(filePaths[0]);
        }
        else
        {
            ExamFileSelected?.Invoke(null);
        }

        yield return null;
    }
}
