// Stand-in for the Unity engine (not Unity's code): objects, components, transforms and the player loop,
// only as far as the chat scripts, example/ and tests/ call them.
using System.Collections;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        // A deep copy whose references into the copied tree point at the copies.
        public static GameObject Instantiate(GameObject original)
        {
            var copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = Copy(original, copies);
            foreach (var component in copies.Values.OfType<Component>())
                for (var type = component.GetType(); type != null; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(component) is object value && copies.TryGetValue(value, out var mapped))
                            field.SetValue(component, mapped);
            copy.transform.parentTransform = null;
            PlayerLoop.Refresh(copy);
            return copy;
        }

        static GameObject Copy(GameObject original, Dictionary<object, object> copies)
        {
            var copy = (GameObject)original.MemberwiseClone();
            copies[original] = copy;
            PlayerLoop.objects.Add(copy);
            copy.components = original.components.ConvertAll(component =>
            {
                var clone = (Component)component.MemberwiseClone();
                if (clone is MonoBehaviour script) script.awoken = script.live = script.started = false;
                return (Component)(copies[component] = clone);
            });
            copy.transform.children = original.transform.children.ConvertAll(child => Copy(child.gameObject, copies).transform);
            return copy;
        }

        // Takes effect after the frame.
        public static void Destroy(Object obj) => PlayerLoop.destroyed.Add((GameObject)obj);
    }

    public class GameObject : Object
    {
        internal List<Component> components = new();
        internal bool destroyed;
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            // Unity gives an object made this way a plain Transform, not a RectTransform.
            components.Add(new RectTransform { gameObject = this });
            PlayerLoop.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            PlayerLoop.Refresh(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            activeSelf = value;
            PlayerLoop.Refresh(this);
        }

        // Calls the method on every script of this object.
        public void SendMessage(string methodName)
        {
            // A method missing from a script is skipped silently here, while Unity's SendMessage
            // by default logs an error when no script receives it.
            foreach (var script in components.OfType<MonoBehaviour>()) script.Call(methodName);
        }

        public static GameObject Find(string name) => PlayerLoop.objects.Find(o => o.name == name && o.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Only a flag here: the loop never reads it, so a disabled script still gets Start and
        /// Update, unlike Unity.
        /// </summary>
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int frame;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, live, started;

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (Method(methodName) == null)
                Debug.LogError($"Trying to Invoke method: {GetType().Name}.{methodName} couldn't be called.");
            else
                PlayerLoop.invokes.Add(new PlayerLoop.Invocation { target = this, method = methodName, time = Time.time + time, rate = repeatRate });
        }

        public void CancelInvoke(string methodName) => PlayerLoop.invokes.RemoveAll(i => i.target == this && i.method == methodName);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            // Stopped only on finishing, failing or destruction of the object, unlike Unity, which
            // also stops coroutines when the object is deactivated.
            PlayerLoop.coroutines.Add(coroutine);
            PlayerLoop.Step(coroutine);
            return coroutine;
        }

        MethodInfo Method(string name) => GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);

        internal void Call(string name)
        {
            try { Method(name)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        public Vector3 localScale = new(1, 1, 1);
        public Quaternion localRotation;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                PlayerLoop.Refresh(gameObject);
            }
        }

        public int childCount => children.Count;
        /// <summary>
        /// Direct children by exact name only; Unity also takes slash-separated paths.
        /// </summary>
        public Transform Find(string name) => children.Find(child => child.name == name);
        /// <summary>
        /// Throws on a root object, which has no parent list, unlike Unity, which gives its place
        /// among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Min(index, parentTransform.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Over a copy, so that a loop may change the children.
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    // A minimal vertical layout: a parent's active children stand top-down in sibling order from the screen top.
    public class RectTransform : Transform
    {
        public float height;

        float top => parent == null ? 600 : ((RectTransform)parent).top - parent.children.TakeWhile(child => child != this)
            .Where(child => child.gameObject.activeSelf).Sum(child => ((RectTransform)child).height);

        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = corners[3] = new Vector3(0, top - height, 0);
            corners[1] = corners[2] = new Vector3(0, top, 0);
        }
    }

    // What the host (example/, tests/) calls to run the scripts.
    public static class PlayerLoop
    {
        internal class Invocation { public MonoBehaviour target; public string method; public float time, rate; }

        internal static readonly List<GameObject> objects = new(), destroyed = new();
        internal static readonly List<Invocation> invokes = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static int frame;
        public static bool quit;

        public static void Reset()
        {
            objects.Clear();
            destroyed.Clear();
            invokes.Clear();
            coroutines.Clear();
            quit = false;
        }

        public static void Frame()
        {
            frame++;
            Time.deltaTime = (float)clock.Elapsed.TotalSeconds - Time.time;
            Time.time += Time.deltaTime;
            foreach (var script in objects.SelectMany(o => o.components).OfType<MonoBehaviour>().Where(s => s.live).ToList())
            {
                if (!script.started)
                {
                    script.started = true;
                    script.Call("Start");
                }
                if (script.live) script.Call("Update");
            }
            foreach (var invocation in invokes.Where(i => i.time <= Time.time).ToList())
            {
                if (invocation.rate > 0) invocation.time += invocation.rate;
                else invokes.Remove(invocation);
                invocation.target.Call(invocation.method);
            }
            foreach (var coroutine in coroutines.Where(c => c.frame < frame).ToList()) Step(coroutine);
            foreach (var gameObject in destroyed.ToList())
            {
                MarkDestroyed(gameObject);
                gameObject.transform.parent = null;
            }
            destroyed.Clear();
            invokes.RemoveAll(i => i.target.gameObject.destroyed);
            coroutines.RemoveAll(c => c.owner.gameObject.destroyed);
            Input.keysDown.Clear();
        }

        static void MarkDestroyed(GameObject gameObject)
        {
            gameObject.destroyed = true;
            objects.Remove(gameObject);
            gameObject.transform.children.ForEach(child => MarkDestroyed(child.gameObject));
        }

        // Runs a coroutine to its next yield, unless it waits for an answer.
        internal static void Step(Coroutine coroutine)
        {
            if (coroutine.routine.Current is AsyncOperation operation && !operation.isDone) return;
            coroutine.frame = frame;
            try
            {
                if (coroutine.routine.MoveNext()) return;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            coroutines.Remove(coroutine);
        }

        // Awake once, then OnEnable or OnDisable, for each script whose object became active or inactive.
        internal static void Refresh(GameObject gameObject)
        {
            foreach (var script in gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                var live = gameObject.activeInHierarchy;
                if (live == script.live) continue;
                script.live = live;
                if (live && !script.awoken)
                {
                    script.awoken = true;
                    script.Call("Awake");
                }
                script.Call(live ? "OnEnable" : "OnDisable");
            }
            foreach (var child in gameObject.transform.children.ToList()) Refresh(child.gameObject);
        }
    }
}
