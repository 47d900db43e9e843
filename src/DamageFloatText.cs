/*
 * Shows a short-lived floating number whose size, text and colours depend on which Set method is
 * called. Each Set method stamps the start time, scales the object by the amount, writes the same
 * text to the foreground and background TextMesh, caches both colours, picks a random sideways
 * drift and turns toward the camera. Update then fades both texts along the alpha curve, moves the
 * object by the two motion curves, and hands the object to RecycleManager once alpha reaches zero.
 * LateUpdate keeps the object facing the main camera.
 */
using UnityEngine;


public class DamageFloatText : MonoBehaviour
{
    public AnimationCurve yChange;
    public AnimationCurve xChange;
    public AnimationCurve alphaChange;
    public TextMesh foreground;
    public TextMesh background;

    public float minScale = 0.1f;

    public float maxScale = 2.0f;

    public float maxDamage = 50.0f;

    public Color enemyDamageColour = Color.yellow;
    public Color enemyBackgroundColour = Color.black;

    public Color friendlyDamageColour = Color.red;
    public Color friendlyBackgroundColour = Color.white;

    public Color healColour = Color.green;

    public Color scoreColour = Color.white;
    public Color scoreBackgroundColour = Color.cyan;

    public Color goldColour = Color.yellow;
    public Color goldBackgroundColour = Color.white;

    public Color resourceColour = Color.blue;
    public Color resourceBackgroundColour = Color.blue;

    /// <summary>
    /// These colours are cached because Update rewrites only their alpha each frame, so a Set
    /// method must run first to fill them.
    /// </summary>
    private Color fgc;
    private Color bgc;
    /// <summary>
    /// Sideways drift factor in the range -1 to 1. Its sign picks left or right, and its size
    /// scales the xChange speed.
    /// </summary>
    private float dir;
    private float awakeTime;
    private Camera cam;

    public void SetScore(int amount)
    {
        awakeTime = NetworkManager.time;

        // Mathf.Lerp clamps its fraction to 0..1. With the default limits, a score of 500 gives a
        // fraction of 0.5 and a scale of 1.05, and any score of 1000 or more stays at maxScale.
        float s = Mathf.Lerp(minScale, maxScale, amount / 1000.0f);
        transform.localScale = Vector3.one * s;

        string str = "+" + amount;
        foreground.text = background.text = str;

        foreground.renderer.material.color = fgc = scoreColour;
        background.renderer.material.color = bgc = scoreBackgroundColour;

        dir = 2.0f * (0.5f - Random.value);
        Face();
    }

    public void SetGold(int amount)
    {
        awakeTime = NetworkManager.time;

        // Gold reaches maxScale at 100. For example, gold 25 gives a scale of 0.575 with the
        // default limits.
        float s = Mathf.Lerp(minScale, maxScale, amount / 100.0f);
        transform.localScale = Vector3.one * s;

        string str = "+" + amount;
        foreground.text = background.text = str;

        foreground.renderer.material.color = fgc = goldColour;
        background.renderer.material.color = bgc = goldBackgroundColour;

        dir = 2.0f * (0.5f - Random.value);
        Face();
    }

    public void SetResource(int amount)
    {
        awakeTime = NetworkManager.time;

        // Resources reach maxScale at just 5, and an amount of 1 already gives a scale of 0.48.
        float s = Mathf.Lerp(minScale, maxScale, amount / 5.0f);
        transform.localScale = Vector3.one * s;

        string str = "+" + amount;
        foreground.text = background.text = str;

        foreground.renderer.material.color = fgc = resourceColour;
        background.renderer.material.color = bgc = resourceBackgroundColour;

        dir = 2.0f * (0.5f - Random.value);
        Face();
    }

    public void SetHeal(float amount)
    {
        awakeTime = NetworkManager.time;

        float s = Mathf.Lerp(minScale, maxScale, amount / maxDamage);
        transform.localScale = Vector3.one * s;

        string str = string.Empty;
        // Amounts below 1 show a dash instead of 0. Larger amounts are rounded, so 12.6 shows
        // "13".
        if (amount < 1.0f)
        {
            str = "-";
        }
        else
        {
            str = string.Empty + Mathf.RoundToInt(amount);
        }

        foreground.text = background.text = str;

        foreground.renderer.material.color = fgc = healColour;
        background.renderer.material.color = bgc = friendlyBackgroundColour;

        dir = 2.0f * (0.5f - Random.value);
        Face();
    }

    public void SetDamage(float amount, Stats stats)
    {
        bool isEnemy = stats.isEnemy;

        // With the default maxDamage of 50, 25 damage gives a scale of 1.05, and anything above 50
        // stays at maxScale.
        float s = Mathf.Lerp(minScale, maxScale, amount / maxDamage);
        transform.localScale = Vector3.one * s;

        awakeTime = NetworkManager.time;

        string str = string.Empty;
        if (amount < 1.0f)
        {
            str = "-";
        }
        else
        {
            str = string.Empty + Mathf.RoundToInt(amount);
        }

        foreground.text = background.text = str;

        // The target's isEnemy flag picks which colour pair is used.
        foreground.renderer.material.color = fgc = isEnemy ? enemyDamageColour : friendlyDamageColour;
        background.renderer.material.color = bgc = isEnemy ? enemyBackgroundColour : friendlyBackgroundColour;

        dir = 2.0f * (0.5f - Random.value);
        Face();
    }

    // Update is called once per frame
    void Update()
    {
        // Outside play mode the object is neither faded, moved nor recycled.
        if (!Application.isPlaying) { return; }
        float t = NetworkManager.time - awakeTime;
        float a = alphaChange.Evaluate(t);
        // The text fades while the curve is positive. Once the curve reaches zero or below, the
        // object goes to RecycleManager, so a curve that starts at zero recycles it on the first
        // frame.
        if (a <= 0.0f)
        {
            RecycleManager.instance.Recycle(gameObject);
            return;
        }
        else
        {
            fgc.a = a;
            bgc.a = a;
        }

        foreground.renderer.material.color = fgc;
        background.renderer.material.color = bgc;

        // The curves give speeds rather than offsets, so they are scaled by Time.deltaTime. Up and
        // right are the object's own axes, which Face turns toward the camera.
        transform.position = transform.position + transform.up * yChange.Evaluate(t) * Time.deltaTime + dir * transform.right * xChange.Evaluate(t) * Time.deltaTime;
    }

    void Start()
    {
        cam = Camera.main;
    }

    void LateUpdate()
    {
        Face();
    }

    void Face()
    {
        // The object only turns while the text is visible to some camera, and it fetches
        // Camera.main again if the cached camera is gone.
        if (foreground.renderer.isVisible)
        {
            if (!cam)
            {
                cam = Camera.main;
            }
            if (cam)
            {
                transform.LookAt(cam.transform);
            }
        }
    }
}
