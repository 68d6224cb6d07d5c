using UnityEngine;

public class ReleaseLogController : MonoBehaviour
{
    [Header("ログ設定")]
    [SerializeField]
    private bool showNormalLogsInReleaseBuild = false;

    private void Awake()
    {
        // Release builds log only warnings and above, unless normal logs are switched on; the editor and development builds log all.
        if (showNormalLogsInReleaseBuild || Debug.isDebugBuild)
        {
            Debug.unityLogger.filterLogType = LogType.Log;
        }
        else
        {
            // LogType.Warning also lets errors, asserts and exceptions through.
            Debug.unityLogger.filterLogType = LogType.Warning;
        }
    }
}
