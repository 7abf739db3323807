/*
 * Picks and configures shaders and material parameters for cube-face rendering, and keeps a shared
 * surface-text shader readable against the current face colours. Awake creates two 256x256 detail
 * textures, loads textures and finds shader variants, choosing cheaper main-shader variants on
 * low-power devices. CreateAndUploadNormalAndColorMaps must come after Awake, because it hands
 * those textures' native IDs to a plugin that fills them. InitMaterial binds the detail textures
 * to a material; CustomUpdate or CustomUpdateMesh then route through internalUpdate, which selects
 * a shader via SetFinalShader and pushes colours, textures and tiling. Update watches topColor and
 * bottomColor and, when either changes, switches the static surface-text material and every object
 * tagged SurfaceText to a matching shader.
 */
using UnityEngine;

public class ShaderManager : MonoBehaviour {

    /// <summary>
    /// Detail textures created in Awake and filled on the GPU by CreateAndUploadNormalAndColorMaps;
    /// InitMaterial binds them to materials.
    /// </summary>
    private Texture2D normalTex;
    private Texture2D colorTex;

    private Texture m_USGlow;
    private Texture m_EnvMap2D;

    /// <summary>
    /// Main-shader variants are named TOP_BOTTOM by layer content (COLOUR, TEXTURE or NONE);
    /// SetFinalShader picks among them and the bottom-only and mesh-normal variants.
    /// </summary>
    private Shader m_MainShader_COLOUR_NONE;
    private Shader m_MainShader_TEXTURE_NONE;
    private Shader m_MainShader_COLOUR_COLOUR;
    private Shader m_MainShader_COLOUR_TEXTURE;
    private Shader m_MainShader_TEXTURE_COLOUR;
    private Shader m_MainShaderMeshNrm_COLOUR_NONE;
    private Shader m_MainShaderMeshNrm_TEXTURE_NONE;
    private Shader m_BottomShader_TEXTURE;
    private Shader m_BottomShader_COLOUR;
    /// <summary>
    /// These are static so other code can reach them without an instance; whichever Awake runs last
    /// sets them.
    /// </summary>
    public static Shader m_ztestOffTransparentColored;
    public static Shader m_SurfaceTextAdditive;
    public static Shader m_SurfaceTextSubtractive;
    public static Shader m_SurfaceTextMiddle;
    public static Shader m_PopupShader;
    public static Material surfaceTextMaterial;
    public static Shader surfaceTextShader;

    /// <summary>
    /// Face colours read by internalUpdate for material colours and by Update to choose the
    /// surface-text shader.
    /// </summary>
    public Color topColor;
    public Color bottomColor;

    /// <summary>
    /// Colours seen at the last surface-text shader choice; they stay null until the first Update,
    /// so the choice runs at least once.
    /// </summary>
    private Color? cachedTopColor;
    private Color? cachedBottomColor;

    private static readonly string normalProperty = "_NormalMap";
    private static readonly string colorProperty = "_RandomColourMap";
    private static readonly string faceImageProperty = "_FaceImage";
    private static readonly string color2Property = "_Color2";
    private static readonly string env2DProperty = "_Env2D";
    private static readonly string glowProperty = "_GlowMap";
    private static readonly string gridGlowScaleProperty = "_GridGlowScale";
    public bool ImageOnTop = true;
    /// <summary>
    /// Factor applied to the face-image tiling and offset for the normal map, so the detail repeats
    /// 16 times per image repeat.
    /// </summary>
    private int detailScaleMultiplier = 16;

    //=====================================================

    public void Awake () {

        // Mipmapped ARGB32 with point filtering and repeat wrapping, so the detail tiles without
        // blending between texels.
        normalTex = new Texture2D(256, 256, TextureFormat.ARGB32, true );
        normalTex.filterMode = FilterMode.Point;
        normalTex.wrapMode = TextureWrapMode.Repeat;
        // The call skips the mipmap rebuild and releases the CPU-side copy, since the contents
        // come from the native plugin rather than from script pixel writes.
        normalTex.Apply(false, true);

        colorTex = new Texture2D(256, 256, TextureFormat.ARGB32, true );
        colorTex.filterMode = FilterMode.Point;
        colorTex.wrapMode = TextureWrapMode.Repeat;
        colorTex.Apply(false, true);

        m_USGlow = (Texture)Resources.Load("glow");
        m_EnvMap2D = (Texture)Resources.Load("env2dtest");

        string prefix = "Custom/MainShader_";
        string meshPrefix = "Custom/MainShaderMeshNrm_"; 
        // Below power level 5 both prefixes switch to the cheap family, so the mesh-normal lookups
        // resolve to the same cheap shaders as the main ones.
        if ( GameManager.DevicePowerLevel() < 5 ) //if we are a cheaper device use the cheaper main shader
        {
            prefix = "Custom/MainShaderCheap_";
            meshPrefix = "Custom/MainShaderCheap_";
        }

        m_MainShader_COLOUR_NONE = Shader.Find( prefix + "COLOUR_NONE");
        m_MainShader_TEXTURE_NONE = Shader.Find( prefix + "TEXTURE_NONE");
        m_MainShader_COLOUR_COLOUR = Shader.Find( prefix + "COLOUR_COLOUR");
        m_MainShader_COLOUR_TEXTURE = Shader.Find( prefix + "COLOUR_TEXTURE");
        m_MainShader_TEXTURE_COLOUR = Shader.Find( prefix + "TEXTURE_COLOUR");

        m_MainShaderMeshNrm_COLOUR_NONE = Shader.Find(meshPrefix + "COLOUR_NONE");
        m_MainShaderMeshNrm_TEXTURE_NONE = Shader.Find(meshPrefix + "TEXTURE_NONE");

        m_BottomShader_COLOUR = Shader.Find( "Custom/BottomShader_COLOUR");
        m_BottomShader_TEXTURE = Shader.Find( "Custom/BottomShader_TEXTURE");

        m_ztestOffTransparentColored = Shader.Find ("Custom/UnlitTransparentZTestOffColoured");
        if (m_ztestOffTransparentColored == null)
        {
        }

        m_SurfaceTextAdditive = Shader.Find("Custom/SurfaceTextAdditive");
        if (m_SurfaceTextAdditive == null)
        {
        }

        m_SurfaceTextSubtractive = Shader.Find("Custom/SurfaceTextSubtractive");
        if (m_SurfaceTextSubtractive == null)
        {
        }

        m_SurfaceTextMiddle = Shader.Find("Custom/SurfaceTextMiddle");
        if (m_SurfaceTextMiddle == null)
        {
        }
        m_PopupShader = Shader.Find ("Custom/PopupTextShader");
        if (m_PopupShader == null)
        {                                        
        }

        // Update reads this material's shader directly, so it has to be loaded here before the
        // first Update.
        surfaceTextMaterial = (Material)Resources.Load("MAT_surfaceText");

    }


    /// <summary>
    /// Requires Awake to have created both textures; the plugin writes straight into their native
    /// GPU handles.
    /// </summary>
    public void CreateAndUploadNormalAndColorMaps ()
    {
        SeldevelPlugin.cpMakeNormalMapTex(normalTex.GetNativeTextureID());
        SeldevelPlugin.cpMakeRandomColourTex(colorTex.GetNativeTextureID());
    }


    /// <summary>
    /// Binds the shared detail textures only where the material's shader declares the matching
    /// properties, so it does nothing on materials lacking them.
    /// </summary>
    public void InitMaterial (Material material)
    {
        // Set the normal map
        if (material.HasProperty (normalProperty))
        {
            material.SetTexture(normalProperty, normalTex);
        }

        if (material.HasProperty (colorProperty))
        {
            material.SetTexture(colorProperty, colorTex);
        }
    }

    /// <summary>
    /// Maps layer flags to a shader. Bottom-layer-only picks a bottom shader by bTextureBottom;
    /// otherwise the family is chosen by bUseMeshNormals, then by whether the top is textured and a
    /// bottom exists, then by bottom texturing. For example, bTextureTop false, bBottomExists true,
    /// bTextureBottom true and no mesh normals gives COLOUR_TEXTURE.
    /// </summary>
    public void SetFinalShader (Material material, bool bTextureTop, bool bTextureBottom, bool bBottomExists, bool bBottomLayerOnly, bool bUseMeshNormals)
    {

        Shader shader = null;
        if ( bBottomLayerOnly )
        {
            if ( bTextureBottom )
            {
                shader = m_BottomShader_TEXTURE;
            }
            else
            {
                shader = m_BottomShader_COLOUR;
            }
        }
        else
        {
            // Set Main Shader
            if (bUseMeshNormals)
            {
                if ((bTextureTop == false) && ( bBottomExists == false ) )
                {
                    shader = m_MainShaderMeshNrm_COLOUR_NONE;
                }
                else if ((bTextureTop == true) && ( bBottomExists == false ) )
                {
                    shader = m_MainShaderMeshNrm_TEXTURE_NONE;
                }
            }
            else
            {
                if ((bTextureTop == false) && ( bBottomExists == false ) )
                {
                    shader = m_MainShader_COLOUR_NONE;
                }
                else if ((bTextureTop == true) && ( bBottomExists == false ) )
                {
                    shader = m_MainShader_TEXTURE_NONE;
                }
                else if ((bTextureTop == false) && (bTextureBottom == false) )
                {
                    shader = m_MainShader_COLOUR_COLOUR;
                }
                else if ((bTextureTop == true) && (bTextureBottom == false) )
                {
                    shader = m_MainShader_TEXTURE_COLOUR;
                }
                else if ((bTextureTop == false) && (bTextureBottom == true) )
                {
                    shader = m_MainShader_COLOUR_TEXTURE;
                }
            }           
        }

        // Assigns only on change, so a call with unchanged flags leaves the material's shader
        // untouched.
        if (material.shader != shader)
        {
            material.shader = shader;
        }
    }

    /// <summary>
    /// Flat-face entry point with separate main-pattern tiling, a caller-supplied grid glow scale
    /// and no mesh normals.
    /// </summary>
    public void CustomUpdate ( Material material, ref Vector2 mainTextureScale, ref Vector2 textureScale, ref Vector2 textureOffset, Texture2D mainTex, Texture2D secondTex, bool ImageTop, bool bTopOnly, bool bBottomOnly, float gridGlowScale)
    {
        internalUpdate ( material, ref mainTextureScale, ref textureScale, ref textureOffset, mainTex, secondTex, ImageTop, bTopOnly, bBottomOnly, gridGlowScale, false );
    }

    /// <summary>
    /// Mesh entry point: textureScale serves as both main and image tiling, and the grid glow scale
    /// is fixed at 1.
    /// </summary>
    public void CustomUpdateMesh ( Material material, ref Vector2 textureScale, ref Vector2 textureOffset, Texture2D mainTex, Texture2D secondTex, bool ImageTop, bool bTopOnly, bool bBottomOnly, bool bUseMeshNormals)
    {
        internalUpdate ( material, ref textureScale, ref textureScale, ref textureOffset, mainTex, secondTex, ImageTop, bTopOnly, bBottomOnly, 1.0f, bUseMeshNormals );
    }

    private void internalUpdate ( Material material, ref Vector2 mainTextureScale, ref Vector2 textureScale, ref Vector2 textureOffset, Texture2D mainTex, Texture2D secondTex, bool ImageTop, bool bTopOnly, bool bBottomOnly, float gridGlowScale, bool bUseMeshNormals)
    {

        bool bTextureTop = false;
        bool bTextureBottom = false;

       // At most one layer is textured: the image goes on top when ImageTop is set, else on the
       // bottom; with no image both stay false and colour shaders are chosen.
       if (secondTex != null)
        {
            if (ImageTop == true)
            {
                bTextureTop = true;
            }
            else
            {
                bTextureBottom = true;
            }
        }

        // Material.color writes the main colour property; the bottom colour goes to _Color2 only
        // when the shader has it.
        material.color = topColor;       

        if (material.HasProperty(color2Property))
        {
            material.SetVector(color2Property, bottomColor);
        }

        // The shader is switched before the HasProperty checks below, so those checks see the
        // properties of the newly chosen variant.
        SetFinalShader (material, bTextureTop, bTextureBottom, !bTopOnly, bBottomOnly, bUseMeshNormals);
        // Set Second (image) Texture        
        if (material.HasProperty(faceImageProperty))
        {
            material.SetTexture(faceImageProperty, secondTex);
            material.SetTextureScale(faceImageProperty, textureScale);
            material.SetTextureOffset(faceImageProperty, textureOffset);
        }

        if (material.HasProperty(normalProperty) || material.HasProperty(colorProperty))
        {
            // Example: textureScale (2, 2) and offset (0.1, 0) give normal-map tiling (32, 32) and
            // offset (1.6, 0).
            material.SetTextureScale(normalProperty, textureScale * detailScaleMultiplier );
            material.SetTextureOffset(normalProperty, textureOffset * detailScaleMultiplier );
        }

        material.mainTexture = mainTex; // main pattern texture
        material.mainTextureScale = mainTextureScale;

        if ( material.HasProperty(env2DProperty) )
        {
            material.SetTexture(env2DProperty, m_EnvMap2D );
        }

        if ( material.HasProperty(gridGlowScaleProperty) )
        {
            material.SetFloat ( gridGlowScaleProperty, gridGlowScale );          
        }

        if ( material.HasProperty(glowProperty) )
        {
            material.SetTexture(glowProperty, m_USGlow);     
            // Glow tiling is a quarter of CubeDataManager.size on both axes.
            material.SetTextureScale(glowProperty, new Vector2((float) (CubeDataManager.size /4), (float) (CubeDataManager.size / 4)));        
        }
    }

    /// <summary>
    /// Recomputes only when a face colour changes, then rewrites the shared material and each
    /// tagged object's shader.
    /// </summary>
    private void Update()
    {
        // If the top and bottom colors are unset or have changed since the last time this was called, update the surface text shader to stay readable
        if ( ( cachedTopColor == null || cachedBottomColor == null ) || ( cachedTopColor != topColor || cachedBottomColor != bottomColor ) )
        {
            float luminance1 = GetLuminance(topColor);
            float luminance2 = GetLuminance(bottomColor);

            // minLum is the darker colour's lightness, maxLum the smaller distance to white, and
            // midLum the smaller distance to 0.5; the largest picks the shader, with ties
            // favouring additive. Traced: lightness 0.2 and 0.1 give 0.1, 0.8 and 0.3, so
            // additive; 0.9 and 0.8 give 0.8, 0.1 and 0.3, so subtractive; 0.2 and 0.8 give 0.2,
            // 0.2 and 0.3, so middle.
            float minLum = Mathf.Min(luminance1, luminance2);
            float maxLum = Mathf.Min(1.0f - luminance1, 1.0f - luminance2);
            float midLum = Mathf.Min(Mathf.Abs(0.5f - luminance1), Mathf.Abs(0.5f - luminance2));

            // Additive when the colors are both darker, subtractive when they're both brighter, middle when they're close to each other in luminance
            if (maxLum >= minLum && maxLum >= midLum)
                surfaceTextShader = m_SurfaceTextAdditive;
            else if (minLum > midLum)
                surfaceTextShader = m_SurfaceTextSubtractive;
            else
                surfaceTextShader = m_SurfaceTextMiddle;

            // Caching here means later frames skip this block until a colour changes again.
            cachedTopColor = topColor;
            cachedBottomColor = bottomColor;

            if (surfaceTextMaterial.shader != surfaceTextShader) {
                surfaceTextMaterial.shader = surfaceTextShader;            
            }
            // Objects already tagged get the new shader directly; the null checks skip any without
            // a renderer.
            foreach (GameObject surfaceText in GameObject.FindGameObjectsWithTag("SurfaceText")) {
                if (surfaceText != null && surfaceText.renderer != null) {
                    surfaceText.renderer.material.shader = surfaceTextShader;
                }
            }
        }

    }


    /// <summary>
    /// HSL lightness, the mean of the largest and smallest channel; pure red (1, 0, 0) gives 0.5,
    /// and alpha is ignored.
    /// </summary>
    private float GetLuminance(Color c)
    {
        // Uses the Lightness method, which is less accurate than others but much faster.
        float min = Mathf.Min(Mathf.Min(c.r, c.g), c.b);
        float max = Mathf.Max(Mathf.Max(c.r, c.g), c.b);
        return (min + max) * 0.5f;
    }

}
