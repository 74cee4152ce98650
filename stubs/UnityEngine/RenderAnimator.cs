// Stand-in for UnityEngine (engine): Animator; nothing is animated, bones are found by name under the object.
namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1 }

    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10 }

    public class Animator : Behaviour
    {
        public AnimatorUpdateMode updateMode { get; set; }

        // A humanoid here is an object with the bones named after HumanBodyBones somewhere below it.
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string name = humanBoneId.ToString();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
