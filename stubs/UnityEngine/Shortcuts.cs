// Stand-in for Unity 4's shortcut properties (component.renderer, gameObject.rigidbody ...): GetComponent of the other stand-ins' types.
namespace UnityEngine {
	public partial class Component {
		public Renderer renderer { get { return go.GetComponent<Renderer>(); } }
		public Collider collider { get { return go.GetComponent<Collider>(); } }
		public Rigidbody rigidbody { get { return go.GetComponent<Rigidbody>(); } }
		public AudioSource audio { get { return go.GetComponent<AudioSource>(); } }
		public Animation animation { get { return go.GetComponent<Animation>(); } }
		public ParticleSystem particleSystem { get { return go.GetComponent<ParticleSystem>(); } }
		public ParticleEmitter particleEmitter { get { return go.GetComponent<ParticleEmitter>(); } }
	}
	public sealed partial class GameObject {
		public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }
	}
}
