// Stand-in for the Behavior Designer plug-in (BehaviorDesigner.Runtime): a BehaviorTree component
// that, while enabled, runs the task the scene gave it (OnStart once, then OnUpdate each frame until
// it returns Success or Failure, then OnEnd) and disables itself when the task is done, so the next
// enable runs it again.
using UnityEngine;

namespace BehaviorDesigner.Runtime.Tasks
{
    public enum TaskStatus { Failure, Success, Running }

    [System.Serializable]
    public abstract class Task
    {
        public MonoBehaviour Owner { get; internal set; }

        public T GetComponent<T>() => Owner.GetComponent<T>();

        public virtual void OnStart() { }
        public virtual TaskStatus OnUpdate() => TaskStatus.Success;
        public virtual void OnEnd() { }
    }

    [System.Serializable]
    public abstract class Action : Task { }
}

namespace BehaviorDesigner.Runtime
{
    using BehaviorDesigner.Runtime.Tasks;

    public class BehaviorTree : MonoBehaviour
    {
        [SerializeField]
        private Task task;
        private bool running;

        public Task Task { get => task; set => task = value; }

        private void OnEnable()
        {
            running = false;
        }

        private void Update()
        {
            if (!running)
            {
                running = true;
                task.Owner = this;
                task.OnStart();
            }
            TaskStatus status = task.OnUpdate();
            if (status == TaskStatus.Success || status == TaskStatus.Failure)
            {
                running = false;
                task.OnEnd();
                enabled = false;
            }
        }

        private void OnDisable()
        {
            if (running)
            {
                running = false;
                task.OnEnd();
            }
        }
    }
}
