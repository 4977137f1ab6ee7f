// Stand-in for Unity's engine (UnityEngine and UnityEngine.UI): plain objects that hold what the
// plug-in and the stand-in game read and write. Nothing is drawn, and no frame runs by itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool Destroyed;

		public virtual string name { get; set; } = "";

		// As in Unity, a destroyed object equals null.
		public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => base.GetHashCode();
		private static bool Gone(Object o) => o is null || o.Destroyed;

		// Deep-copies the object with its components and children, then wakes the copies.
		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
		{
			GameObject copy = original.Copy(null);
			copy.name = original.name + "(Clone)";
			copy.transform.position = position;
			copy.transform.rotation = rotation;
			foreach (Component component in copy.GetComponentsInChildren<Component>())
				component.Message("Awake");
			return copy;
		}

		/// <summary>
		/// Runs OnDestroy and marks everything destroyed at once; Unity's Destroy waits until the
		/// end of the current frame.
		/// </summary>
		public static void Destroy(GameObject gameObject)
		{
			gameObject.transform.SetParent(null);
			foreach (Component component in gameObject.GetComponentsInChildren<Component>())
			{
				component.Message("OnDestroy");
				component.Destroyed = component.gameObject.Destroyed = true;
			}
		}
	}

	public sealed class GameObject : Object
	{
		private readonly List<Component> _components = new();

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			Type transformType = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
			transform = (Transform)Attach((Component)Activator.CreateInstance(transformType));
			foreach (Type type in components.Where(type => type != transformType))
				AddComponent(type);
		}

		public Transform transform { get; }

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		// As in Unity, the new component wakes at once.
		public Component AddComponent(Type type)
		{
			Component component = Attach((Component)Activator.CreateInstance(type));
			component.Message("Awake");
			return component;
		}

		public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

		public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);

		public bool TryGetComponent<T>(out T component)
		{
			component = GetComponent<T>();
			return component != null;
		}

		public T[] GetComponentsInChildren<T>() =>
			transform.Walk().SelectMany(child => child.gameObject._components.OfType<T>()).ToArray();

		private Component Attach(Component component)
		{
			component.gameObject = this;
			_components.Add(component);
			return component;
		}

		internal GameObject Copy(Transform parent)
		{
			GameObject copy = new(name, transform.GetType());
			copy.transform.SetParent(parent);
			copy.transform.position = transform.position;
			foreach (Component component in _components.Where(component => component is not Transform))
				copy.Attach(component.Clone());
			foreach (Transform child in transform)
				child.gameObject.Copy(copy.transform);
			return copy;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }

		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>().FirstOrDefault();

		internal Component Clone() => (Component)MemberwiseClone();

		// Calls a message method such as Awake, declared here or in a base class, as Unity does.
		internal void Message(string method)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type type = GetType(); type != null; type = type.BaseType)
				if (type.GetMethod(method, flags, Type.EmptyTypes) is MethodInfo found)
				{
					found.Invoke(this, null);
					return;
				}
		}
	}

	public class Transform : Component, IEnumerable
	{
		private readonly List<Transform> _children = new();
		private Transform _parent;

		/// <summary>
		/// Stored as given: moving or reparenting a parent leaves children's positions alone,
		/// unlike Unity, where position is the world position taken through the hierarchy.
		/// </summary>
		public Vector3 position;
		public Quaternion rotation = Quaternion.identity;

		public void SetParent(Transform parent)
		{
			_parent?._children.Remove(this);
			_parent = parent;
			parent?._children.Add(this);
		}

		public bool IsChildOf(Transform parent)
		{
			for (Transform transform = this; transform != null; transform = transform._parent)
				if (transform == parent)
					return true;
			return false;
		}

		/// <summary>
		/// Matches a direct child's name only; Unity's Find also follows a path such as a/b.
		/// </summary>
		public Transform Find(string name) => _children.FirstOrDefault(child => child.name == name);

		public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

		internal IEnumerable<Transform> Walk() => _children.SelectMany(child => child.Walk()).Prepend(this);
	}

	public class RectTransform : Transform
	{
		public Vector2 anchoredPosition;
		public Vector2 sizeDelta;
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public class Light : Behaviour
	{
	}

	public class Renderer : Component
	{
		public bool enabled = true;
	}

	public class MeshRenderer : Renderer
	{
	}

	public class TrailRenderer : Renderer
	{
		public float widthMultiplier = 1f;
	}

	public class LineRenderer : Renderer
	{
		public float widthMultiplier = 1f;
	}

	// The modules are views on the system's values, as in Unity: change a copy and the system changes.
	public class ParticleSystem : Component
	{
		private bool _emitting = true;
		private float _rateOverTime = 10f, _rateOverDistance, _startSize = 1f;
		private int _maxParticles = 1000;
		private Burst[] _bursts = Array.Empty<Burst>();

		public MainModule main => new(this);
		public EmissionModule emission => new(this);

		public struct Burst
		{
			public short minCount, maxCount;

			/// <summary>
			/// The time is ignored, while Unity's Burst keeps it.
			/// </summary>
			public Burst(float time, short count) => minCount = maxCount = count;
		}

		public struct MainModule
		{
			private readonly ParticleSystem _system;

			internal MainModule(ParticleSystem system) => _system = system;

			public int maxParticles { get => _system._maxParticles; set => _system._maxParticles = value; }
			public float startSizeMultiplier { get => _system._startSize; set => _system._startSize = value; }
		}

		public struct EmissionModule
		{
			private readonly ParticleSystem _system;

			internal EmissionModule(ParticleSystem system) => _system = system;

			public bool enabled { get => _system._emitting; set => _system._emitting = value; }
			public float rateOverTimeMultiplier { get => _system._rateOverTime; set => _system._rateOverTime = value; }
			public float rateOverDistanceMultiplier { get => _system._rateOverDistance; set => _system._rateOverDistance = value; }
			public int burstCount => _system._bursts.Length;
			public Burst GetBurst(int index) => _system._bursts[index];

			// A copy, so that a prefab and its instances never share their bursts.
			public void SetBursts(Burst[] bursts) => _system._bursts = (Burst[])bursts.Clone();

			public void SetBurst(int index, Burst burst)
			{
				Burst[] bursts = (Burst[])_system._bursts.Clone();
				bursts[index] = burst;
				_system._bursts = bursts;
			}
		}
	}

	// Plays one state at a time, whose clip lasts a second; then no state plays.
	public class Animator : Behaviour
	{
		private string _state = "";
		private float _time;

		public void Play(string stateName)
		{
			_state = stateName;
			_time = 0f;
		}

		public void Update(float deltaTime)
		{
			_time += deltaTime;
			if (_time >= 1f)
				_state = "";
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new(_state, _time);
	}

	public readonly struct AnimatorStateInfo
	{
		private readonly string _tag;

		/// <summary>
		/// The played state's name is its tag, so IsTag matches names; in Unity a state's tag is
		/// set apart from its name.
		/// </summary>
		internal AnimatorStateInfo(string tag, float time)
		{
			_tag = tag;
			normalizedTime = time;
		}

		public float normalizedTime { get; }
		public bool IsTag(string tag) => _tag == tag;
	}

	public class Texture2D : Object
	{
		private readonly Color[] _pixels;

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
			_pixels = new Color[width * height];
		}

		public int width { get; }
		public int height { get; }

		public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
		public Color GetPixel(int x, int y) => _pixels[y * width + x];

		// Unity uploads the pixels to the graphics card here; the stand-in draws nothing.
		public void Apply()
		{
		}
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }

		/// <summary>
		/// The rectangle and pivot are ignored; a Unity sprite keeps both.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

		public static Color white => new(1f, 1f, 1f);
		public static Color clear => new(0f, 0f, 0f, 0f);

		/// <summary>
		/// Unity writes a Color as RGBA with three decimals per channel, not in this form.
		/// </summary>
		public override string ToString() => $"({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
	}

	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y) => (this.x, this.y) = (x, y);
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

		public static float Distance(Vector3 a, Vector3 b) =>
			MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
	}

	public struct Quaternion
	{
		public float x, y, z, w;

		public static Quaternion identity => new() { w = 1f };
	}
}

namespace UnityEngine.UI
{
	public class Image : MonoBehaviour
	{
		public Color color = Color.white;
		public Sprite sprite;
		public Type type;
		public FillMethod fillMethod;
		public int fillOrigin;
		public bool fillClockwise = true;
		public float fillAmount = 1f;

		public enum Type { Simple, Filled }

		public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

		public enum Origin360 { Bottom, Right, Top, Left }
	}
}
