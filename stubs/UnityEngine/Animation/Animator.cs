// Stand-in for Unity: the animator and animation assets. Written from the game's calls and Unity's documented behaviour.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has RightHand; with only three goals here, the IK arrays below hold three slots
    /// indexed by the enum value.
    /// </summary>
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand }
    public enum AnimatorUpdateMode { Normal, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4, Trigger = 9 }
    public enum HumanBodyBones { Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, Spine = 7, Chest = 8, Head = 10, LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, UpperChest = 54 }

    /// <summary>A controller asset; the stand-in has no states, layers or parameters.</summary>
    public class RuntimeAnimatorController : Object { }
    public class AnimationClip : Object { }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }
    }

    public struct AnimatorTransitionInfo { public float normalizedTime { get; internal set; } }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    /// <summary>
    /// Animates nothing. With no states, layers or parameters it behaves like a Unity animator
    /// without a controller: sets are ignored, gets return zero, state queries return defaults,
    /// no bone is mapped and no root motion is made.
    /// </summary>
    public class Animator : Behaviour
    {
        readonly Vector3[] ikPos = new Vector3[3];
        readonly Quaternion[] ikRot = { Quaternion.identity, Quaternion.identity, Quaternion.identity };

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];
        public int layerCount => 0;
        /// <summary>
        /// These values are fixed whatever controller is set, whereas in Unity a humanoid avatar
        /// gives isHuman true and a bound controller gives isInitialized true.
        /// </summary>
        public bool isHuman => false;
        public bool isInitialized => false;
        public Vector3 deltaPosition => Vector3.zero;
        /// <summary>
        /// The value is only stored and read back; it moves nothing.
        /// </summary>
        public Vector3 bodyPosition { get; set; }
        public float leftFeetBottomHeight => 0f;
        public float rightFeetBottomHeight => 0f;

        /// <summary>FNV-1a of the name: stable, and the same name always gives the same id.</summary>
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") h = (h ^ c) * 16777619;
            return (int)h;
        }

        public void SetFloat(int id, float value) { }
        public void SetFloat(string name, float value) { }
        public void SetFloat(int id, float value, float dampTime, float deltaTime) { }
        public float GetFloat(int id) => 0f;
        public void SetBool(int id, bool value) { }
        public void SetBool(string name, bool value) { }
        public void SetInteger(int id, int value) { }
        public void SetTrigger(int id) { }
        public void SetTrigger(string name) { }
        public void ResetTrigger(int id) { }
        public void ResetTrigger(string name) { }
        public void SetLayerWeight(int layer, float weight) { }
        public int GetLayerIndex(string layerName) => -1;
        public bool HasState(int layer, int stateId) => false;
        public bool IsInTransition(int layer) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layer) => default;
        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips) => clips.Clear();
        public void GetNextAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips) => clips.Clear();
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) { }
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1) { }
        public void Rebind() { }
        public void Update(float deltaTime) { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        /// <summary>
        /// IK goals are only stored and read back, with position zero and rotation identity until
        /// set; unlike in Unity, they shape no pose.
        /// </summary>
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => ikPos[(int)goal] = goalPosition;
        public Vector3 GetIKPosition(AvatarIKGoal goal) => ikPos[(int)goal];
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) => ikRot[(int)goal] = goalRotation;
        public Quaternion GetIKRotation(AvatarIKGoal goal) => ikRot[(int)goal];
        /// <summary>
        /// Weights and look-at calls are ignored.
        /// </summary>
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { }
        public void SetLookAtPosition(Vector3 lookAtPosition) { }
        public void SetLookAtWeight(float weight) { }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) { }
    }
}
