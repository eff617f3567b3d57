// Stand-in for the engine's packages the plug-in touches besides the core: Addressables (assets by address, from
// the catalog that the game's stand-in fills), the UI event system, UI and TextMeshPro input fields.
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly Dictionary<string, Object> catalog = new();
        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => new((TObject)(object)catalog[(string)key]);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;
        internal AsyncOperationHandle(TObject result) => this.result = result;
        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; internal set; }
        public GameObject currentSelectedGameObject { get; internal set; }
    }
}

namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour { }
}
