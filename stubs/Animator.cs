// Stand-in for the Unity engine: Animator, its controller asset placeholder, and the Sprite placeholder.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// Placeholder asset: a name and the names of its trigger parameters.
    public class RuntimeAnimatorController : Object
    {
        internal readonly string[] triggerNames;

        public RuntimeAnimatorController(string name, params string[] triggerNames)
        {
            this.name = name;
            this.triggerNames = triggerNames ?? new string[0];
        }
    }

    public enum AnimatorControllerParameterType
    {
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        internal AnimatorControllerParameter(string name, AnimatorControllerParameterType type)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }

        public AnimatorControllerParameterType type { get; }
    }

    /// No drawing: it keeps its controller and the set of triggers that are set.
    public class Animator : Behaviour
    {
        private RuntimeAnimatorController controller;
        [NonSerialized] private readonly List<string> setTriggers = new List<string>();

        /// Setting a different controller clears the set triggers.
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get
            {
                return controller;
            }
            set
            {
                if (!ReferenceEquals(controller, value))
                {
                    controller = value;
                    setTriggers.Clear();
                }
            }
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                if (controller == null)
                {
                    return new AnimatorControllerParameter[0];
                }

                return Array.ConvertAll(controller.triggerNames,
                    triggerName => new AnimatorControllerParameter(triggerName, AnimatorControllerParameterType.Trigger));
            }
        }

        /// Driver extra: the triggers that are set, in the order they were set.
        public IEnumerable<string> PendingTriggers => setTriggers.AsReadOnly();

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
        }

        public void Update(float deltaTime)
        {
        }

        /// A name that is not a trigger of the current controller is ignored.
        public void SetTrigger(string name)
        {
            if (controller != null && Array.IndexOf(controller.triggerNames, name) >= 0 && !setTriggers.Contains(name))
            {
                setTriggers.Add(name);
            }
        }

        public void ResetTrigger(string name) => setTriggers.Remove(name);
    }

    /// Placeholder asset that carries a name.
    public class Sprite : Object
    {
        public Sprite(string name) => this.name = name;
    }
}
