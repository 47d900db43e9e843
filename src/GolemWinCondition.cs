/*
 * Each frame until triggered, ends the game as a loss once the golem is missing or dead; otherwise
 * it reports a win while the shuttle is within 8 units of the golem.
 */
using UnityEngine;

public class GolemWinCondition : MonoBehaviour {

    bool triggered = false;

    public void Update()
    {
        if (!triggered)
        {
            if (!Golem.instance || Golem.instance.stats.dead)
            {
                triggered = true;
                Level.instance.TriggerGameOver(Level.LossReason.GOLEM_DEAD);
            }
            else
            {
                    float d = (Shuttle.instance.transform.position - Golem.instance.transform.position).magnitude;

                    if (d < 8f)
                    {
                        Level.instance.WinConditionAchieved();
                    }
            }
        }
    }
    

}
