/*
 * Runs the action chosen in the inspector when DoEvent is called; Link, the only kind, opens
 * HttpLink with Application.OpenURL.
 */
using UnityEngine;

public class ObjEventHandler : MonoBehaviour {

    public enum ActionKind {
        Link
    };


    public ActionKind action;
    public string HttpLink;
    public void DoEvent() {

        switch (action) {
            case ActionKind.Link:
                DoLink();
                break;
            default:
                break;
        }
    }

    private void DoLink() {
        Application.OpenURL(HttpLink);
    }
}
