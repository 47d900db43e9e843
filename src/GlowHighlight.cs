/*
 * Drives interaction highlight values on every material of an object's renderers. Callers pick a
 * level of 0, 1 or 2 through SetGlow(on, over), HideGlow or RemoveGlow. IncreaseGlow marks the
 * object as nearest, and Update clears that mark when IncreaseGlow was not called since the
 * previous Update, then reapplies the last level. Colours come from Interaction.instance: the
 * field set when fieldGlow is set, otherwise the normal set. They are read on first use through
 * SetGlow(on, over), HideGlow or RemoveGlow.
 */
using System.Collections.Generic;
using UnityEngine;

public class GlowHighlight : MonoBehaviour
{

    internal
        bool allowRemoveGlow = false;

    private
        List<Renderer> renderers = new List<Renderer>();

    private Color glowColour;


    private Color nearestGlowColour;


    /// <summary>
    /// -1 means no level has been applied yet; SetGlow uses it to write the highlight colour on the
    /// first call.
    /// </summary>
    private float lastGlow = -1;

    private bool initialised = false;


    internal
        bool fieldGlow = false;


    void Initialise()
    {
        if (fieldGlow)
        {
            glowColour = Interaction.instance.fieldGlowColour;
            nearestGlowColour = Interaction.instance.nearestFieldGlowColour;

        }
        else
        {
            glowColour = Interaction.instance.glowColour;
            nearestGlowColour = Interaction.instance.nearestGlowColour;
        }

        // Includes inactive children, so renderers switched on later are already covered.
        renderers = new List<Renderer>(GetComponentsInChildren<Renderer>(true));

        initialised = true;
    }




    bool lastNearest = false;
    bool nearest = false;


    /// <summary>
    /// glowIncreased is reset here, so nearest lasts only while IncreaseGlow is called every frame;
    /// after one missed frame SetGlow repaints at the same level without the nearest colours.
    /// </summary>
    void Update()
    {
        if (!glowIncreased && nearest)
        {
            nearest = false;
            SetGlow(lastGlow);
        }
        glowIncreased = false;
    }


    public void SetGlow(bool on, bool over)
    {
        if (!initialised)
            Initialise();

        // For example, on with over gives level 2, and on alone gives level 1.
        if (on)
            SetGlow(over ? 2 : 1);
        else
            HideGlow();
    }


    public void HideGlow()
    {
        if (!initialised)
            Initialise();
        SetGlow(0);
    }

    public void RemoveGlow()
    {
        if (!initialised)
            Initialise();

        // The glow is hidden before the component is destroyed, so the materials are not left
        // highlighted.
        if (allowRemoveGlow)
        {
            HideGlow();
            Destroy(this);
        }
        else
            HideGlow();



    }



    bool glowIncreased = false;
    public void IncreaseGlow()
    {
        nearest = true;
        SetGlow(lastGlow);
        glowIncreased = true;
    }




    public void SetGlow(float f)
    {
        // Skips all material writes when neither the level nor the nearest flag changed since the
        // last call.
        if (f != lastGlow || nearest != lastNearest)
            for (int i = 0; i < renderers.Count; i++)
                if (renderers[i])
                    for (int j = 0; j < renderers[i].materials.Length; j++)
                    {
                        if (f != lastGlow || nearest != lastNearest)
                        {
                            renderers[i].materials[j].SetFloat("_InteractHighlight", f);
                            // The outline gets glowColour only for a nearest object with a
                            // positive level; otherwise it is set to black.
                            if (nearest && f > 0)
                                renderers[i].materials[j].SetColor("_OutlineColor", glowColour);
                            else
                                renderers[i].materials[j].SetColor("_OutlineColor", Color.black);

                        }


                        // On the first call lastGlow is -1, so the colour is written even if
                        // nearest has not changed.
                        if (nearest != lastNearest || lastGlow == -1)
                            renderers[i].materials[j].SetColor("_InteractHighlightColour", nearest ? nearestGlowColour : glowColour);


                    }
        // Recorded after the loop so the change checks inside it compare against the previous
        // call.
        lastGlow = f;
        lastNearest = nearest;
    }


}
