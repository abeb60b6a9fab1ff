// Stand-in for Unity's AsyncOperation: a scene load or unload that the engine carries out at the start of
// a later frame (SceneManager.ProcessOperations). A load with allowSceneActivation false parks at progress
// 0.9 and holds back the operations queued after it, as in Unity.
using System;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class AsyncOperation
    {
        internal SceneData scene;
        internal LoadSceneMode mode;
        internal bool unload;
        Action<AsyncOperation> completedHandlers;

        public bool allowSceneActivation { get; set; } = true;

        public bool isDone { get; private set; }

        public float progress { get; internal set; }

        /// <summary>Raised when the operation completes; a handler added after that runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else completedHandlers += value;
            }
            remove => completedHandlers -= value;
        }

        internal void Complete()
        {
            progress = 1f;
            isDone = true;
            try
            {
                completedHandlers?.Invoke(this);
            }
            catch (Exception e)
            {
                Debug.Exception(e);
            }
        }
    }
}
