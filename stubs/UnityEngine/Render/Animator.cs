// Stand-in for UnityEngine.Animator and RuntimeAnimatorController (Unity engine animation): holds its controller, plays nothing; written from the plug-in's calls.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController _runtimeAnimatorController;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return _runtimeAnimatorController; }
            set { _runtimeAnimatorController = value; }
        }
    }
}
