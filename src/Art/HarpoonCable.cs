/*
 * Builds three primitives: a cylinder for the cable and a capsule for the head, with a flat cube
 * of barbs parented to the head. Each Update stretches the cable between two points and places the
 * head at the far point, facing along the cable. Overdrive swaps the cable and head to a glowing
 * material, and a flag makes the swap happen only when that state changes.
 */
using RoR2;
using UnityEngine;

namespace SalvagerMod.Art
{
    // The harpoon's tether, drawn as a stretched cylinder between two points
    // with a barbed head at the far end; it glows while overdrive is on.
    public sealed class HarpoonCable
    {
        private readonly GameObject cable, head, barbs;
        private readonly Renderer cableRenderer, headRenderer;
        private bool hot;

        public HarpoonCable()
        {
            // If the placeholder materials are unavailable, nothing is created; every field stays
            // null, and the !cable guards turn Update and Destroy into no-ops.
            if (!PlaceholderMaterials.Ensure()) return;
            cable = PlaceholderMaterials.Primitive(PrimitiveType.Cylinder, "SalvagerHarpoonCable",
                                                   PlaceholderMaterials.Steel);
            head = PlaceholderMaterials.Primitive(PrimitiveType.Capsule, "SalvagerHarpoonHead",
                                                  PlaceholderMaterials.Gunmetal);
            barbs = PlaceholderMaterials.Primitive(PrimitiveType.Cube, "SalvagerHarpoonBarbs",
                                                   PlaceholderMaterials.Steel);
            cableRenderer = cable.GetComponent<Renderer>();
            headRenderer = head.GetComponent<Renderer>();
            // The barbs are scaled relative to the head: 3.2 × 0.13 makes them about 0.42 units
            // wide, and their -0.45 local offset puts them about 0.11 units from the head's
            // centre, back toward the cable's start.
            head.transform.localScale = new Vector3(0.13f, 0.24f, 0.13f);
            barbs.transform.SetParent(head.transform, false);
            barbs.transform.localPosition = new Vector3(0.0f, -0.45f, 0.0f);
            barbs.transform.localScale = new Vector3(3.2f, 0.25f, 0.6f);
        }

        public void Update(Vector3 from, Vector3 to, bool overdrive)
        {
            if (!cable) return;
            var d = to - from;
            float len = d.magnitude;
            // Below 0.01 units the direction is unreliable, so the cable is hidden and the head
            // stays where it was last placed.
            if (len < 0.01f)
            {
                cable.SetActive(false);
                return;
            }
            cable.SetActive(true);
            // The cable sits at the midpoint and is rotated so its up axis lies along the span; a
            // 6-unit span gives a y scale of 3.
            cable.transform.position = from + d * 0.5f;
            cable.transform.rotation = Quaternion.FromToRotation(Vector3.up, d / len);
            // Unity cylinders are 2 units tall.
            cable.transform.localScale = new Vector3(0.035f, len * 0.5f, 0.035f);
            head.transform.position = to;
            head.transform.rotation = Quaternion.FromToRotation(Vector3.up, d / len);
            if (overdrive != hot)
            {
                hot = overdrive;
                cableRenderer.sharedMaterial = hot ? PlaceholderMaterials.HotOrangeGlow : PlaceholderMaterials.Steel;
                headRenderer.sharedMaterial = hot ? PlaceholderMaterials.HotOrangeGlow : PlaceholderMaterials.Gunmetal;
            }
        }

        /// <summary>
        /// The barbs are a child of the head, so destroying the head removes them too.
        /// </summary>
        public void Destroy()
        {
            if (cable) Object.Destroy(cable);
            if (head) Object.Destroy(head);
        }
    }
}
