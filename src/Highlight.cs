using UnityEngine;

//the ground marker that shows where the robot was sent, what it attacks, or where an action happens
public class Highlight : MonoBehaviour
{
	public static Highlight _instance;
	public static Highlight instance
	{
		get
		{
			if (!_instance)
			{
				_instance = FindObjectOfType(typeof(Highlight)) as Highlight;
			}
			if (!_instance && Player.me && Player.me.highlightPrefab)
			{
				//the local robot's own marker
				Player.me.highlight = Instantiate(Player.me.highlightPrefab, Player.me.transform.position, Quaternion.identity) as Highlight;
				_instance = Player.me.highlight;
			}
			if (!_instance)
			{
				_instance = new GameObject("Highlight").AddComponent<Highlight>();
			}
			return _instance;
		}
	}

	public Renderer targetRenderer;
	public Color moveColour = Color.green;
	public Color attackColour = Color.red;
	public Color actionColour = Color.yellow;

	//attack and action markers go away by themselves after this long; a move marker stays until Hide
	public float flashTime = 0.5f;
	public float rotateSpeed = 100;

	float showTime;
	Vector3 baseScale;
	bool showing;
	bool stays;

	void Awake()
	{
		if (!_instance)
		{
			_instance = this;
		}
		if (!targetRenderer)
		{
			targetRenderer = GetComponentInChildren<Renderer>();
		}
		if (targetRenderer)
		{
			targetRenderer.enabled = false;
		}
		baseScale = transform.localScale;
		transform.localScale = baseScale * 0.01f;
	}

	public void Move(Vector3 point)
	{
		Show(point, moveColour, true);
	}

	public void Attack(Vector3 point)
	{
		Show(point, attackColour, false);
	}

	public void Action(Vector3 point)
	{
		Show(point, actionColour, false);
	}

	public void Hide()
	{
		if (showTime > 0.25f)
		{
			showTime = 0.25f;
		}
		showing = false;
	}

	void Show(Vector3 point, Color colour, bool stay)
	{
		transform.position = point;
		showTime = 0;
		showing = true;
		stays = stay;
		if (targetRenderer)
		{
			targetRenderer.enabled = true;
			targetRenderer.material.SetColor("_TintColor", colour);
		}
	}

	void Update()
	{
		if (showing)
		{
			showTime += Time.deltaTime;
			if (!stays && showTime > flashTime)
			{
				Hide();
			}
		}
		else
		{
			showTime -= Time.deltaTime;
			if (showTime <= 0)
			{
				showTime = 0;
				if (targetRenderer)
				{
					targetRenderer.enabled = false;
				}
			}
		}

		//grow in, shrink out, spin while visible
		transform.localScale = baseScale * Mathf.Lerp(0.01f, 1, showTime * 4);
		transform.Rotate(Vector3.up, rotateSpeed * Time.deltaTime);
	}
}
