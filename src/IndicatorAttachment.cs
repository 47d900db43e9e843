/*
 * Each frame in play mode, reads the boost from a Stats component, or a Plant if there is no
 * Stats, records it in lastBliss and shows a pulsing bliss indicator at the anchor.
 */
using UnityEngine;

public class IndicatorAttachment : MonoBehaviour {


    Stats stats;
    Plant plant;

    float birthTime;

    public Transform blissIndicationAnchor;

    internal
        float lastBliss;

	void Awake () {
        birthTime = NetworkManager.time;
        stats = GetComponent<Stats>();
        plant = GetComponent<Plant>();
	}
	
	void Update () {
        if (!Application.isPlaying)
            return;

       
        if (stats || plant)
        {
            if (blissIndicationAnchor)
            {
                int boostAmount = stats ? stats.boostAmount : plant.boostAmount;

                bool negative = false;
                if (stats ? stats.negativeBoost : plant.negativeBoost)
                {
                    // A negative boost is kept in lastBliss as a negative value.
                    boostAmount = -boostAmount;
                    negative = true;
                }

                lastBliss = boostAmount;


                // The size swings between 1.5 and 4.5 times the boost and pulses faster for larger
                // boosts, so a boost of 2 swings between 3 and 9.
                if (boostAmount > 0)
                    IndicatorManager.instance.ShowBlissIndicator(3 * boostAmount * (1f + 0.5f * Mathf.Sin((NetworkManager.time + birthTime) * boostAmount*5)), blissIndicationAnchor, negative ? Color.red : Color.green);
            }
        }
	}
}
