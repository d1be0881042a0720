// Stand-in for the Unity engine (UnityEngine.dll), not the engine: a plain version of the types
// and members that the plug-in, the example and the tests call, written from those callers.
// Motor.Quadro plays the engine's frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject
    {
        public readonly Transform transform = new Transform();
        internal readonly List<Component> componentes = new List<Component>();

        public GameObject()
        {
            transform.gameObject = this;
            componentes.Add(transform);
        }

        // Como o motor: cria o componente e roda o Awake dele.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            componentes.Add(c);
            Motor.vivos.Add(c);
            // Only Awake is run here; Unity also calls OnEnable when it adds a component to an
            // active object.
            if (c is MonoBehaviour) Motor.Chamar(c, "Awake");
            return c;
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        // O primeiro T no proprio objeto ou abaixo dele.
        public T GetComponentInChildren<T>() where T : Component
        {
            foreach (Component c in gameObject.componentes)
            {
                if (c is T) return (T)c;
            }
            foreach (Transform filho in transform.filhos)
            {
                T achado = filho.GetComponentInChildren<T>();
                if (achado != null) return achado;
            }
            return null;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Rigidbody : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> filhos = new List<Transform>();
        public Quaternion rotation { get; set; } = new Quaternion(0f, 0f, 0f, 1f);
        public Vector3 right { get { return rotation * Vector3.right; } }

        public void SetParent(Transform parent)
        {
            // This only adds the transform to the new parent's children. The old parent keeps it
            // and nothing records the new parent, unlike Unity, which moves the transform.
            parent.filhos.Add(this);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        // Giro de angle graus em volta do eixo.
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float n = (float)Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            float meio = angle * (float)Math.PI / 360f;
            float s = (float)Math.Sin(meio) / n;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(meio));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + w·t + q × t, com t = 2·(q × v).
            float tx = 2f * (q.y * v.z - q.z * v.y);
            float ty = 2f * (q.z * v.x - q.x * v.z);
            float tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + q.y * tz - q.z * ty,
                v.y + q.w * ty + q.z * tx - q.x * tz,
                v.z + q.w * tz + q.x * ty - q.y * tx);
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "({0:F3}, {1:F3}, {2:F3}, {3:F3})", x, y, z, w);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Lerp(float a, float b, float t)
        {
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            return a + (b - a) * t;
        }

        public static float Sin(float f)
        {
            return (float)Math.Sin(f);
        }
    }

    public static class Time
    {
        // O relogio do substituto, que so Motor.Quadro anda.
        public static float time { get; internal set; }
    }

    public enum HumanBodyBones
    {
        RightUpperLeg = 2,
        RightLowerLeg = 4
    }

    public enum AnimatorControllerParameterType
    {
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public struct AnimatorStateInfo
    {
        internal int nome, tag;

        public bool IsName(string name)
        {
            return nome == Animator.StringToHash(name);
        }

        public bool IsTag(string tag)
        {
            return this.tag == Animator.StringToHash(tag);
        }
    }

    // Camada 0 so. Os parametros, estados e ossos vem do controlador e do avatar no motor; aqui o
    // hospedeiro os da com AddParameter, AddState e SetBoneTransform.
    public class Animator : Component
    {
        private readonly List<AnimatorControllerParameter> lista = new List<AnimatorControllerParameter>();
        private readonly HashSet<string> armados = new HashSet<string>();
        private readonly Dictionary<int, AnimatorStateInfo> estados = new Dictionary<int, AnimatorStateInfo>();
        private readonly Dictionary<int, float> duracoes = new Dictionary<int, float>();
        private readonly Dictionary<HumanBodyBones, Transform> ossos = new Dictionary<HumanBodyBones, Transform>();
        private readonly Dictionary<HumanBodyBones, Quaternion> pose = new Dictionary<HumanBodyBones, Quaternion>();
        // Estado pedido por CrossFadeInFixedTime, quando comecou e quanto dura a transicao.
        private int alvo;
        private float inicio, transicao;

        public AnimatorControllerParameter[] parameters { get { return lista.ToArray(); } }

        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            lista.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        // Um estado que toca length segundos e depois volta ao de entrada.
        public void AddState(string name, string tag, float length)
        {
            int h = StringToHash(name);
            estados[h] = new AnimatorStateInfo { nome = h, tag = StringToHash(tag) };
            duracoes[h] = length;
        }

        // O osso e a pose que o motor lhe da a cada quadro.
        public void SetBoneTransform(HumanBodyBones bone, Transform t)
        {
            ossos[bone] = t;
            pose[bone] = t.rotation;
        }

        // FNV-1a: o mesmo nome da sempre o mesmo numero.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name)
            {
                h = (h ^ c) * 16777619;
            }
            return (int)h;
        }

        public void SetTrigger(string name)
        {
            foreach (AnimatorControllerParameter p in lista)
            {
                // A trigger stays armed until ResetTrigger, because no state change ever clears it
                // here. In Unity, a transition that uses a trigger consumes it.
                if (p.name == name) armados.Add(name);
            }
        }

        public void ResetTrigger(string name)
        {
            armados.Remove(name);
        }

        public bool GetBool(string name)
        {
            return armados.Contains(name);
        }

        public bool HasState(int layer, int stateID)
        {
            return layer == 0 && estados.ContainsKey(stateID);
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
        {
            if (!HasState(layer, stateHashName)) return;
            alvo = stateHashName;
            inicio = Time.time;
            transicao = fixedTransitionDuration;
        }

        public bool IsInTransition(int layer)
        {
            return alvo != 0 && Time.time < inicio + transicao;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            // During a cross-fade, and once the state's length has passed, this stub returns an
            // info whose hashes are zero. Unity would report the state being left, or the state
            // the layer returns to.
            if (alvo == 0 || IsInTransition(layer) || Time.time >= inicio + duracoes[alvo])
                return new AnimatorStateInfo();
            return estados[alvo];
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer)
        {
            return IsInTransition(layer) ? estados[alvo] : new AnimatorStateInfo();
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            Transform t;
            ossos.TryGetValue(humanBoneId, out t);
            return t;
        }

        internal void Posar()
        {
            foreach (KeyValuePair<HumanBodyBones, Quaternion> p in pose)
            {
                ossos[p.Key].rotation = p.Value;
            }
        }
    }

    // So do substituto: o laco de quadros do motor.
    public static class Motor
    {
        internal static readonly List<Component> vivos = new List<Component>();

        internal static void Chamar(Component c, string metodo)
        {
            MethodInfo m = c.GetType().GetMethod(metodo,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(c, null);
        }

        // Um quadro: o relogio anda, o animador poe os ossos na pose e cada LateUpdate roda.
        public static void Quadro(float segundos)
        {
            // Only LateUpdate is called in this frame. No Update or FixedUpdate ever runs, unlike
            // in Unity's frame.
            Time.time += segundos;
            Component[] agora = vivos.ToArray();
            foreach (Component c in agora)
            {
                if (c is Animator) ((Animator)c).Posar();
            }
            foreach (Component c in agora)
            {
                if (c is MonoBehaviour) Chamar(c, "LateUpdate");
            }
        }
    }
}
