/*
 * Logs a message when the component starts, then logs a second one a second later through a
 * coroutine.
 */
using System.Collections;
using UnityEngine;

public class TestCoroutineDirect : MonoBehaviour
{
    private void Start() {
        StartCoroutine(FakeCoroutine());
    }

    private IEnumerator FakeCoroutine() {
        Debug.Log("🔥 [DirectUnity] TEST FAKE COROUTINE STARTED");
        // Waits in scaled game time, so while Time.timeScale is zero the second message never
        // logs.
        yield return new WaitForSeconds(1f);
        Debug.Log("✅ [DirectUnity] TEST FAKE COROUTINE ENDED");
    }
}
