/*
 * Draws a resizable speech balloon as a 3×3 sliced mesh around a SpriteText and passes show and
 * hide calls on to its UIPanel. SetText measures the laid-out text, adds margins, clamps the
 * result to the size limits and hands it to SetSize. UpdateVertices then stretches the middle row
 * and column of a 4×4 vertex grid, keeps the border slices at their texture size times
 * scaleFactor, and places the grid by the anchor. The mesh centre and size it stores drive the
 * collider, the down and down-right elements, and TextPlacement. Init finds or creates the camera,
 * mesh, text and panel when they are missing.
 */
using UnityEngine;
using System;
using System.Linq;
using I2;

[ExecuteInEditMode()]
public class IgSpeechBalloon : MonoBehaviour, IUseCamera
{
    public SpriteText spriteText;
    public UIPanel panel;
    
    /// <summary>
    /// marginX and marginY are added on both sides, while each side margin pads only its own side.
    /// Together they pad the measured text and reduce the text's maximum width.
    /// </summary>
    public float marginX, marginY;
    public float marginLeft, marginRight, marginTop, marginBottom;
    public Vector3 offset = Vector3.zero;
    
    public float minWidth;
    public float minHeight;
    
    public int maxNumberLines;
    
    /// <summary>
    /// The balloon is cut into division × division slices, which gives a gridDim × gridDim grid of
    /// 16 vertices indexed row * 4 + column.
    /// </summary>
    private static readonly int division = 3;
    private static readonly int gridDim = division + 1;
    private static readonly int verticesNum = gridDim * gridDim;
    /// <summary>
    /// Two triangles for each of the nine slices. A slice uses its top-left vertex, the one to its
    /// right, and the same two in the next row; for example, quad 0 uses vertices 0, 1, 4 and 5.
    /// </summary>
    private static readonly int[] faces = {
        // quad 0
        0,4,5,
        0,5,1,
        
        // quad 1
        1,5,6,
        1,6,2,
        
        // quad 2
        2,6,7,
        2,7,3,
        
        // quad 3
        4,8,9,
        4,9,5,
        
        // quad 4
        5,9,10,
        5,10,6,
        
        // quad 5
        6,10,11,
        6,11,7,
        
        // quad 6
        8,12,13,
        8,13,9,
        
        // quad 7
        9,13,14,
        9,14,10,
        
        // quad 8
        10,14,15,
        10,15,11
    };
    
    /// <summary>
    /// Selects which point of the mesh sits at the local origin plus offset. UpdateVertices turns
    /// this choice into direction and centring factors.
    /// </summary>
    public enum AnhcorMethod
    {
        UPPER_LEFT,
        UPPER_RIGHT,
        
        BOTTOM_LEFT,
        BOTTOM_RIGHT,
        
        BOTTOM_CENTER,
        UPPER_CENTER,
        
        MIDDLE_LEFT,
        MIDDLE_RIGHT,
        MIDDLE_CENTER
    }
    
    public AnhcorMethod anchor = AnhcorMethod.BOTTOM_LEFT;
    
    /// <summary>
    /// Pixel sizes of the three texture slices: divisionX runs left, middle, right and divisionY
    /// runs top, middle, bottom. The first and last entries set the fixed border sizes, and the
    /// middle ones affect only the UV split.
    /// </summary>
    public int[] divisionX = new int[division];
    public int[] divisionY = new int[division];
    
    public Vector2 GetMeshSize() { return meshSize; }
    public Vector2 GetMeshCenter() { return meshCenter; }
    public Color color = Color.white;
    /// <summary>
    /// z given to the text's local position by TextPlacement.
    /// </summary>
    public float textOffset = -0.01f;
    /// <summary>
    /// Screen pixels added to the collider size on each axis.
    /// </summary>
    public float colliderInf = 40f;
    
    public string text
    {
        get { return spriteText ? spriteText.Text : null; }
        set { SetText(value); }
    }
    
    /// <summary>
    /// Upper limit for the balloon width. The default float.MaxValue leaves the width unbounded,
    /// and the text's maximum width is this value minus the horizontal margins.
    /// </summary>
    public float maxWidth = float.MaxValue;
    
    public Vector2 size { get { return actualSize; } }
    
    /// <summary>
    /// Converts the texture-pixel border sizes in divisionX and divisionY into mesh units.
    /// </summary>
    public float scaleFactor = 1f;
    
    public void BringIn()
    {
        if(panel)
        {
            panel.BringIn();
        }
        
        PlaySound();
    }
    public void Dismiss()
    {
        if(panel != null)
        {
            panel.Dismiss();
        }
    }
    /// <summary>
    /// Clears the panel's existing actions first and then attaches ondis. Without a panel, ondis is
    /// never called.
    /// </summary>
    public void Dismiss(Action ondis)
    {
        if(panel != null)
        {
            panel.AllActionsToNull();
            panel.onDismissed += ondis;
            panel.Dismiss();
        }
    }
    public void DismissImmediate()
    {
        if(panel)
        {
            panel.DismissImmediate();
        }
    }
    public void AddTempTransitionDelegate(UIPanelBase.TransitionCompleteDelegate del)
    {
        if(panel)
        {
            panel.AddTempTransitionDelegate(del);
        }
    }
    
    void Start()
    {
    }
    
    private MeshFilter  meshFilter;
    private MeshRenderer    meshRenderer;
    /// <summary>
    /// Gives the pixel size used to turn divisionX and divisionY into UVs.
    /// </summary>
    private Texture     texture;
    public  Camera      renderCamera;
    private Mesh        mesh;
    
    /// <summary>
    /// Size requested by SetSize. meshSize is the size actually built, which is never smaller than
    /// the two border slices together.
    /// </summary>
    private Vector2     actualSize;
    private Vector2     meshSize;
    private Vector2     meshCenter;
    
    private bool        started = false;
    
    public void SetColor(Color c)
    {
        color = c;
        UpdateColors(color);
    }
    
    [Serializable]
    public struct Parameters
    {
        public float ballonMinWidth;
        public float ballonMaxWidth;
        public float ballonMinHeight;
        public int ballonMaxNumberLines;
        public AnhcorMethod method;
        public Vector2 localPos;

        /// <summary>
        /// Compares every field exactly, as floats. Only x and y of localPos are compared, since z
        /// is not stored.
        /// </summary>
        public bool IsEqual(Parameters pars)
        {
            return ballonMinWidth == pars.ballonMinWidth &&
                ballonMaxWidth == pars.ballonMaxWidth &&
                    ballonMinHeight == pars.ballonMinHeight &&
                        ballonMaxNumberLines == pars.ballonMaxNumberLines &&
                            method == pars.method &&
                                localPos.x == pars.localPos.x &&
                                    localPos.y == pars.localPos.y;
        }
    }
    
    public Parameters parameters
    {
        get
        {
            return new Parameters()
            {
                ballonMinWidth = minWidth,
                ballonMaxWidth = maxWidth,
                ballonMinHeight = minHeight,
                ballonMaxNumberLines = maxNumberLines,
                localPos = new Vector2(gameObject.transform.localPosition.x, gameObject.transform.localPosition.y),
                method = anchor
            };
        }
        // Equal values are ignored. Otherwise the fields and the local position are written, and
        // Init only creates missing pieces, so the vertices keep their old layout until SetText
        // runs again.
        set
        {
            if(parameters.IsEqual(value))
            {
                return;
            }
            
            minWidth = value.ballonMinWidth;
            maxWidth = value.ballonMaxWidth;
            minHeight = value.ballonMinHeight;
            maxNumberLines = value.ballonMaxNumberLines;
            // Local z is reset to 0.
            gameObject.transform.localPosition = new Vector3(value.localPos.x, value.localPos.y, 0);
            anchor = value.method;
            
            Init();
        }
    }
    
    public virtual Camera RenderCamera
    {
        get { return renderCamera; }
        set 
        { 
            renderCamera = value;
            
            SetCamera(value);
        }
    }
    
    public void SetCamera()	{ SetCamera(renderCamera); }
    /// <summary>
    /// Does nothing for a null camera or while started is false. Otherwise it rebuilds the vertices
    /// at the last requested size, which also refreshes the camera-dependent collider padding.
    /// </summary>
    public    virtual void SetCamera(Camera c)
    {
        if(c == null || !started)
        {
            return;
        }
        
        SetSize(actualSize.x, actualSize.y);
    }
    
    public GameObject downElement;
    public GameObject downrightElement;
    
    /// <summary>
    /// Each piece is set up only when it is missing, so repeated calls reuse what already exists.
    /// UpdateVertices returns early when there is no camera.
    /// </summary>
    void Init()
    {
        if(!renderCamera)
        {
            InitRenderCamera();
        }
        if(!mesh)
        {
            InitMesh();
        }
        if(!spriteText)
        {
            InitSpriteText();
        }
        if(!panel)
        {
            panel = GetComponent<UIPanel>();
        }
    }
    
    /// <summary>
    /// Reuses the filter's shared mesh when one is present and resizes its vertex, UV and colour
    /// arrays to 16 entries. Vertices are assigned before triangles so that the face indices refer
    /// to existing vertices. UVs are built only when the material has a _MainTex, and the stored
    /// color is applied at once.
    /// </summary>
    private void InitMesh()
    {
        meshFilter = gameObject.GetComponent<MeshFilter>();
        
        if(meshFilter == null)
        {
            meshFilter = gameObject.AddComponent<MeshFilter>();
        }
        
        meshRenderer = gameObject.GetComponent<MeshRenderer>();
        if(meshRenderer == null)
        {
            meshRenderer = gameObject.AddComponent<MeshRenderer>();
        }
        
        if(!meshFilter.sharedMesh)
        {
            meshFilter.sharedMesh = new Mesh();
        }
        
        mesh = meshFilter.sharedMesh;
        
        mesh.vertices = new Vector3[verticesNum];
        mesh.uv = new Vector2[verticesNum];
        mesh.triangles = faces;
        mesh.colors = new Color[verticesNum];
        
        if(meshRenderer.sharedMaterial != null)
            SetTexture(meshRenderer.sharedMaterial.GetTexture("_MainTex"));
        
        UpdateColors(color);
    }

    /// <summary>
    /// A text found among the children is set to centred, multi-line layout with maxWidthInPixels
    /// off. A text assigned beforehand keeps its own anchor, because Init calls this only when
    /// spriteText is missing.
    /// </summary>
    private void InitSpriteText()
    {
        if(!spriteText)
        {
            spriteText = GetComponentInChildren<SpriteText>();
        }
        
        if(spriteText)
        {
            spriteText.anchor = SpriteText.Anchor_Pos.Middle_Center;
            
            spriteText.multiline = true;
            
            spriteText.maxWidthInPixels = false;
        }
    }
    
    /// <summary>
    /// Example: mWidth 200, marginX 5, marginLeft 2 and marginRight 3 give 200 - 15 = 185.
    /// </summary>
    private float GetTextMaxWidth(float mWidth)
    {
        return mWidth - (2.0f*marginX + marginLeft + marginRight);
    }

    public void SetText(string text)
    {
        Init();
        
        if(!spriteText) return;
        
        spriteText.SetMaxWidth( GetTextMaxWidth(maxWidth) );
        spriteText.maxNumberLines = maxNumberLines;
        
        spriteText.Text = text;

        // The text corners are transformed with the text's position and rotation but with scale
        // one, so the measured size ignores the text transform's scale.
        Matrix4x4 matrix = Matrix4x4.TRS(spriteText.transform.position, spriteText.transform.rotation, Vector3.one);

        Vector3 topLeft = matrix.MultiplyPoint3x4(spriteText.TopLeft);
        Vector3 bottomRight = matrix.MultiplyPoint3x4(spriteText.BottomRight);
        
        float textWidth = Mathf.Abs(bottomRight.x - topLeft.x);
        float textHeight = Mathf.Abs(bottomRight.y - topLeft.y);
        
        // Example: text of 60×20 with marginX 5, left 2, right 3, marginY 4 and top and bottom 0
        // gives 75×28. With minWidth 80 the width becomes 80, and the height has no upper limit.
        textWidth   += 2*marginX + marginLeft + marginRight;
        textHeight  += 2*marginY + marginBottom + marginTop;
        
        textWidth = Mathf.Clamp(textWidth, minWidth, maxWidth);
        textHeight = Mathf.Max(textHeight, minHeight);
        
        SetSize(textWidth, textHeight);
        
        // Placement runs after SetSize because it reads meshCenter and actualSize.
        TextPlacement();	
    }
    
    private void SetTexture(Texture tex)
    {
        texture = tex;
        UpdateUVs();
    }
    
    /// <summary>
    /// Does nothing without a texture of positive size, which leaves the UVs unchanged. s and t are
    /// cumulative pixel offsets from the texture's left and top edges, so the slices come from a
    /// top-left region the size of the division sums. t is listed in reverse so that grid row 0
    /// gets the bottom of that region. Example: a 64×64 texture with divisionY {10,20,10} gives row
    /// v values of 24/64, 34/64, 54/64 and 1.
    /// </summary>
    private void UpdateUVs()
    {
        if(texture != null && texture.width > 0 && texture.height > 0)
        {
            float[] s = new float[4] 
            {
                0.0f, divisionX[0], divisionX[0]+divisionX[1], divisionX[0]+divisionX[1]+divisionX[2]
            };
            
            float[] t = new float[4] 
            {
                divisionY[0]+divisionY[1]+divisionY[2], divisionY[0]+divisionY[1], divisionY[0], 0.0f
            };
            
            
            Vector2[] uv = mesh.uv;
            
            int k = 0;
            
            for(int i=0; i<gridDim; ++i)
            {
                for(int j=0; j<gridDim; ++j)
                {
                    uv[k++] = new Vector2(s[j] / (float)texture.width, 
                                          (texture.height - t[i])/ (float)texture.height);
                }
            }
            
            mesh.uv = uv;
        }
    }
    
    private void SetSize(float wdt, float hgh)
    {
        Init();
        
        actualSize.x = wdt;
        actualSize.y = hgh;
        
        UpdateVertices(wdt, hgh);
    }
    
    private void UpdateVertices(float wdt, float hgh)
    {
        if(renderCamera == null)
        {
            return;
        }
        
        // a and b flip the grid vertically and horizontally, where -1 makes it grow down or left
        // from the origin. c and d shift it so the middle of the stretched middle column or row
        // sits on the origin.
        float a = 0;
        float b = 0;
        float c = 0;
        float d = 0;
        
        switch(anchor)
        {
        case AnhcorMethod.BOTTOM_LEFT:
            a = 1;
            b = 1;
            break;
            
        case AnhcorMethod.BOTTOM_RIGHT:
            a = 1;
            b = -1;
            break;
            
        case AnhcorMethod.UPPER_LEFT:
            a = -1;
            b = 1;
            break;
            
        case AnhcorMethod.UPPER_RIGHT:
            a = -1;
            b = -1;
            break;
            
        case AnhcorMethod.BOTTOM_CENTER:
            a = 1;
            b = 1;
            c = 1;
            break;
            
        case AnhcorMethod.UPPER_CENTER:
            a = -1;
            b = 1;
            c = 1;
            break;
        case AnhcorMethod.MIDDLE_CENTER:
            a = 1;
            b = 1;
            c = 1;
            d = 1;
            break;
            
        case AnhcorMethod.MIDDLE_LEFT:
            a = 1;
            b = 1;
            d = 1;
            break;
            
        case AnhcorMethod.MIDDLE_RIGHT:
            a = 1;
            b = -1;
            d = 1;
            break;
            
        default:
            throw new ArgumentException();
        }
        
        float firstColWdt = divisionX[0]*scaleFactor;
        float lastColWdt = divisionX[2]*scaleFactor;
        
        float firstLineHgh = divisionY[0]*scaleFactor;
        float lastLineHgh = divisionY[2]*scaleFactor;
        
        // The middle slice takes whatever size remains and never goes negative. Example: divisionX
        // {10,20,10}, scaleFactor 1 and width 100 give X = 0, 10, 90, 100, and with MIDDLE_CENTER
        // x runs from -50 to 50. A width of 15 still gives a 20-wide mesh.
        float midColWdt = Mathf.Max(wdt - firstColWdt - lastColWdt, 0);
        float midLineHgh = Mathf.Max(hgh - firstLineHgh - lastLineHgh, 0);
        
        float[] X = new float[] 
        {
            0, firstColWdt, firstColWdt+midColWdt, firstColWdt+midColWdt+lastColWdt
        };
        
        // Y starts with the bottom slice height divisionY[2], so divisionY[0] forms the top band.
        float[] Y = new float[] 
        {
            0, lastLineHgh, lastLineHgh + midLineHgh, lastLineHgh + midLineHgh + firstLineHgh
        };
        
        Vector3[] v = mesh.vertices;
        
        int k = 0;
        
        for(int i=0; i<gridDim; ++i)
        {
            for(int j=0; j<gridDim; ++j)
            {
                v[k++] = offset + new Vector3(-(firstColWdt + midColWdt/2.0f)*c + X[j]*b, -(lastLineHgh + midLineHgh/2.0f)*d + Y[i]*a, 0);
            }
        }
        
        mesh.vertices = v;
        mesh.RecalculateBounds();
        
        // On a centred axis the centre is just offset. On any other axis it is the middle of the
        // middle cell, taken in the grow direction.
        meshCenter = offset + new Vector3((firstColWdt + midColWdt/2.0f)*b*(1-c), (lastLineHgh + midLineHgh/2.0f)*a*(1-d), 0);
        meshSize.Set(firstColWdt + midColWdt + lastColWdt, lastLineHgh + midLineHgh + firstLineHgh);
        
        // The box matches the mesh and then grows by colliderInf screen pixels, converted to world
        // units through the camera. This enlarges the touch area while keeping its centre.
        if(collider is BoxCollider)
        {
            BoxCollider box = collider as BoxCollider;
            
            box.center = meshCenter;
            box.size = meshSize;

            float inf = colliderInf;

            Vector3 renderCameraResolution = renderCamera.ScreenToWorldPoint(new Vector3(inf,inf,0))
                                                            - renderCamera.ScreenToWorldPoint(Vector3.zero);

            box.size += renderCameraResolution;
        }
        
        // downElement goes to the bottom middle and downrightElement to the bottom-right corner of
        // the mesh, each keeping its own z.
        if(downElement != null)
        {
            downElement.transform.localPosition = new Vector3(meshCenter.x, 
                                                              meshCenter.y - meshSize.y/2.0f,
                                                              downElement.transform.localPosition.z);
        }
        if(downrightElement != null)
        {
            downrightElement.transform.localPosition = new Vector3(meshCenter.x + meshSize.x/2.0f, 
                                                                   meshCenter.y - meshSize.y/2.0f,
                                                                   downrightElement.transform.localPosition.z);
        } 
    }

    /// <summary>
    /// Does nothing until InitMesh has created the mesh, and InitMesh applies the stored color
    /// itself.
    /// </summary>
    private void UpdateColors(Color c)
    {
        if(!mesh)
        {
            return;
        }
        Color[] colors = mesh.colors;
        IgUtils.ArrayFill(ref colors, c);
        mesh.colors = colors;
    }
    
    /// <summary>
    /// Lines up the text's anchor point with the matching point of the balloon. A centred axis is
    /// shifted by half the difference of its two side margins, and an edge anchor sits one margin
    /// inside that edge. Example: meshCenter.x 0, marginLeft 2 and marginRight 6 put the text at x
    /// -2.
    /// </summary>
    private void TextPlacement()
    {
        if(!spriteText)
        {
            return;
        }
        
        Vector3 position;
        
        position = new Vector3();
        
        
        switch(spriteText.anchor)
        {
        case SpriteText.Anchor_Pos.Upper_Center:
        case SpriteText.Anchor_Pos.Middle_Center:
        case SpriteText.Anchor_Pos.Lower_Center:
            position.x = meshCenter.x + (marginLeft - marginRight)/2.0f;
            break;
        case SpriteText.Anchor_Pos.Upper_Right:
        case SpriteText.Anchor_Pos.Middle_Right:
        case SpriteText.Anchor_Pos.Lower_Right:
            position.x = meshCenter.x + actualSize.x/2.0f - marginRight;
            break;
        case SpriteText.Anchor_Pos.Upper_Left:
        case SpriteText.Anchor_Pos.Middle_Left:
        case SpriteText.Anchor_Pos.Lower_Left:
            position.x = meshCenter.x - actualSize.x/2.0f + marginLeft;
            break;
        }
        
        switch(spriteText.anchor)
        {
        case SpriteText.Anchor_Pos.Middle_Left:
        case SpriteText.Anchor_Pos.Middle_Center:
        case SpriteText.Anchor_Pos.Middle_Right:
            position.y = meshCenter.y + (marginBottom - marginTop)/2.0f;
            break;
        case SpriteText.Anchor_Pos.Lower_Left:
        case SpriteText.Anchor_Pos.Lower_Center:
        case SpriteText.Anchor_Pos.Lower_Right:
            position.y = meshCenter.y - actualSize.y/2.0f + marginBottom;
            break;
        case SpriteText.Anchor_Pos.Upper_Left:
        case SpriteText.Anchor_Pos.Upper_Center:
        case SpriteText.Anchor_Pos.Upper_Right:
            position.y = meshCenter.y + actualSize.y/2.0f - marginTop;
            break;
        }
        
        position.z = textOffset;
        
        spriteText.transform.localPosition = position;
    }
    
    private void InitRenderCamera()
    {
        if(renderCamera == null)
        {
            renderCamera = UIManager.FindCamera(gameObject, Camera.mainCamera);
        }
    }
    
    /// <summary>
    /// Applies the given parameters' width and line limits to the text before building the field
    /// info, so the result reflects those parameters and not the current ones. spriteText must
    /// already be set.
    /// </summary>
    public IgLocalizationFieldInfo GetTagsField(string name, Parameters pars, IgLocalizationTagMode mode)
    {
        spriteText.maxWidth = GetTextMaxWidth(pars.ballonMaxWidth);
        
        spriteText.multiline = true;
        spriteText.maxNumberLines = pars.ballonMaxNumberLines;

        return new IgLocalizationFieldInfo(name, spriteText, mode);
    }
    
    /// <summary>
    /// Plays the balloon's own AudioSource, if it has one. BringIn calls this after bringing the
    /// panel in.
    /// </summary>
    private void PlaySound()
    {
        AudioSource source = GetComponent<AudioSource>();
        
        if(source != null)
            RalreVoManager.PlayGUIAudioSource(source);
    }
}
