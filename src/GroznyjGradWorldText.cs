/*
 * Draws a TextMesh with an assigned material while keeping the font's own glyph atlas as _MainTex
 * through a property block. The component works in edit mode too. It resyncs when the font texture
 * is rebuilt, or when a render finds the material or atlas has drifted.
 */
using UnityEngine;

namespace GroznyjGrad
{
    [ExecuteInEditMode, RequireComponent(typeof(TextMesh))]
    public sealed class GroznyjGradWorldText : MonoBehaviour
    {
        public Material DepthMaterial;

        TextMesh text;
        Renderer glyphs;
        MaterialPropertyBlock properties;
        Texture atlas;

        void OnEnable()
        {
            text = GetComponent<TextMesh>();
            glyphs = GetComponent<Renderer>();
            // Subscribed in OnEnable and removed in OnDisable, so a disabled component gets no
            // rebuild callbacks.
            Font.textureRebuilt += FontRebuilt;
            Synchronize();
        }

        void OnDisable() { Font.textureRebuilt -= FontRebuilt; }

        void FontRebuilt(Font font)
        {
            if (text != null && text.font == font) Synchronize();
        }

        void OnWillRenderObject()
        {
            // Checked on each render to catch a replaced material or a regenerated atlas.
            if (text != null && text.font != null && (glyphs.sharedMaterial != DepthMaterial || atlas != text.font.material.mainTexture)) Synchronize();
        }

        public void Synchronize()
        {
            if (text == null) text = GetComponent<TextMesh>();
            if (glyphs == null) glyphs = GetComponent<Renderer>();
            if (DepthMaterial == null || text == null || text.font == null || glyphs == null) return;
            if (properties == null) properties = new MaterialPropertyBlock();
            atlas = text.font.material.mainTexture;
            glyphs.sharedMaterial = DepthMaterial;
            // Reads the existing block first so other properties already set on the renderer
            // survive.
            glyphs.GetPropertyBlock(properties);
            // Keep the font's own atlas that TextMesh generated its UVs against.
            properties.SetTexture("_MainTex", atlas);
            glyphs.SetPropertyBlock(properties);
        }
    }
}
