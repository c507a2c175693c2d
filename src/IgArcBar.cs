/*
 * Draws a fill gauge as a procedural mesh. A white-tinted background quad covers the left half of
 * a width×height rectangle centred on the object, and a coloured fan from the centre sweeps from
 * straight down, through left, to straight up as the angle grows from 0 to 180 degrees. Setting
 * value or color only marks the mesh dirty; Update rebuilds it once on the next frame. The value
 * goes through IgMath.LinearClamp against angle0 and angle1, then is clamped to 0–180 degrees.
 * CreateMesh is static and appends to caller-owned arrays, so it can build the geometry without a
 * component.
 */
using UnityEngine;

public class IgArcBar : MonoBehaviour
{
	public float angle0;
	public float angle1;
		
	public float width = 128f;
	public float height = 128f;
	public Rect barUV = new Rect(0f, 0f, 1f, 1f);
	public Rect backUV = new Rect(0f, 0f, 1f, 1f);	

	private Mesh mesh;
	private MeshFilter meshFilter;
	private MeshRenderer meshRenderer;
	private bool update;

	private float _value;
	private Color _color = Color.white;

	public Color color
	{
		get { return _color; }
		// Setters mark the mesh dirty only on a real change, so an unchanged value causes no
		// rebuild.
		set { if ( _color != value ) { _color = value; update = true; } }
	}

	public float value
	{
		get { return _value; }
		set { if ( _value != value ) { _value = value; update = true; } }
	}

	private void Start()
	{
		if ( mesh == null ) InitMesh();
		update = true;
	}

	public void Update()
	{
		// Update is public and may run before Start, so the mesh is created lazily here too.
		if ( mesh == null ) InitMesh();
		if ( update )
		{
			update = false;
			// Half the size is passed because the geometry is built around the object's origin,
			// from -half to +half on each axis.
			UpdateMesh( _value, new Vector2( width, height ) * 0.5f, _color );
		}
	}

	private void InitMesh()
	{		
		meshFilter = gameObject.GetComponent( typeof( MeshFilter ) ) as MeshFilter;
		if ( meshFilter == null ) meshFilter = gameObject.AddComponent( typeof( MeshFilter ) ) as MeshFilter;

		meshRenderer = gameObject.GetComponent( typeof( MeshRenderer ) ) as MeshRenderer;
		if ( meshRenderer == null ) meshRenderer = gameObject.AddComponent( typeof( MeshRenderer ) ) as MeshRenderer;

		// An existing shared mesh on the filter is reused and overwritten instead of replaced.
		if ( !meshFilter.sharedMesh ) meshFilter.sharedMesh = new Mesh();
		mesh = meshFilter.sharedMesh;

		update = true;
	}

	private void UpdateMesh( float value, Vector2 hSz, Color color )
	{
		// The clamp keeps the angle within the half-turn that CreateMesh's four cases cover.
		float angle = Mathf.Clamp( IgMath.LinearClamp( value, 0f, 1f, angle0, angle1 ), 0f, 180f );
		
		// Null arrays make CreateMesh start from nothing, so the mesh holds just the background
		// and the bar.
		Vector3[] verts = null;
		Vector2[] uvs = null;
		Color[] colors = null;
		int[] faces = null;
		CreateMesh( angle, hSz, color, barUV, backUV, ref verts, ref uvs, ref faces, ref colors );
		
		// Clearing first lets the new vertex array be shorter than the old one without the old
		// triangles indexing missing vertices.
		mesh.Clear();
		mesh.vertices = verts;
		mesh.uv = uvs;			
		mesh.triangles = faces;
		mesh.colors = colors;
	}
	
	/// <summary>
	/// The angle is in degrees, measured from straight down. Cases split at 45, 90 and 135, the
	/// corners and left midpoint of the left half-square, and each adds one fan triangle per edge
	/// segment reached. Bar UVs repeat the vertex proportions inside barUV, with barUV's centre at
	/// the pivot. The background is appended before the bar, so its triangles come first in the
	/// index list.
	/// </summary>
	public static void CreateMesh( float angle, 
								   Vector2 hSz, 
								   Color color,
								   Rect barUV,
							       Rect backUV,
								   ref Vector3[] verts, 
								   ref Vector2[] uvs,
								   ref int[] faces,
								   ref Color[] colors )
	{
		Vector3[] barVerts;
		Vector2[] barUvs;
		int[] barFaces;
		// Up to 45 degrees, one triangle reaches the bottom edge at x = -tan(angle)·hx. At 45
		// degrees, tan is 1, giving the bottom-left corner.
		if ( angle <= 45f )
		{
			float tan = Mathf.Tan( angle * Mathf.Deg2Rad );
			barVerts = new Vector3[] {
				new Vector3(          0f,     0f, 0f ),
				new Vector3(          0f, -hSz.y, 0f ),
				new Vector3( -tan * hSz.x, -hSz.y, 0f ),
			};
			barUvs = new Vector2[] {
				new Vector2(                barUV.center.x,                            barUV.center.y ),
				new Vector2(                barUV.center.x,                            barUV.yMin ),
				new Vector2( barUV.center.x - tan * barUV.width * 0.5f,                            barUV.yMin ),
			};
			barFaces = new int[] {
				0, 1, 2
			};
		} else
		if ( angle <= 90f )
		{
			// From 45 to 90 degrees, the fan passes the bottom-left corner and ends on the left
			// edge at y = -tan(90-angle)·hy. At 60 degrees that is about -0.577·hy.
			float tan = Mathf.Tan( (90f - angle) * Mathf.Deg2Rad );
			barVerts = new Vector3[] {
				new Vector3(         0f,      0f, 0f ),
				new Vector3(         0f, -hSz.y, 0f ),
				new Vector3( -hSz.x    , -hSz.y, 0f ),
				new Vector3( -hSz.x    , -tan * hSz.y, 0f ), 
			};
			barUvs = new Vector2[] {
				new Vector2(                barUV.center.x,                             barUV.center.y ),
				new Vector2(                barUV.center.x,                             barUV.yMin ),
				new Vector2(                         barUV.xMin,                             barUV.yMin ),
				new Vector2(                         barUV.xMin,  barUV.center.y - tan * barUV.height * 0.5f ),
			};
			barFaces = new int[] {
				0, 1, 2,
				0, 2, 3,
			};
		} else		
		if ( angle <= 135f )
		{
			// From 90 to 135 degrees, the fan passes the left midpoint and climbs to y =
			// tan(angle-90)·hy.
			float tan = Mathf.Tan( (angle - 90f) * Mathf.Deg2Rad );
			barVerts = new Vector3[] {
				new Vector3(         0f,      0f, 0f ),
				new Vector3(         0f, -hSz.y, 0f ),
				new Vector3( -hSz.x  , -hSz.y, 0f ),
				new Vector3( -hSz.x  ,      0f, 0f ), 
				new Vector3( -hSz.x  ,  tan * hSz.y, 0f ), 
			};
			barUvs = new Vector2[] {
				new Vector2(                barUV.center.x,                           barUV.center.y ),
				new Vector2(                barUV.center.x,                           barUV.yMin ),
				new Vector2(                         barUV.xMin,                              barUV.yMin ),
				new Vector2(                         barUV.xMin,                           barUV.center.y ),
				new Vector2(                         barUV.xMin,  barUV.center.y + tan * barUV.height * 0.5f ),
			};
			barFaces = new int[] {
				0, 1, 2,
				0, 2, 3,
				0, 3, 4,
			};
		} else
		{
			// Beyond 135 degrees, the end runs along the top edge at x = -tan(180-angle)·hx,
			// reaching the top centre at 180.
			float tan = Mathf.Tan( (180f - angle) * Mathf.Deg2Rad );
			barVerts = new Vector3[] {
				new Vector3( 0f, 0f, 0f ),
				new Vector3( 0f, -hSz.y, 0f ),
				new Vector3( -hSz.x, -hSz.y, 0f ),
				new Vector3( -hSz.x, 0f, 0f ), 
				new Vector3( -hSz.x, hSz.y, 0f ), 
				new Vector3( -tan * hSz.x, hSz.y, 0f ), 
			};
			barUvs = new Vector2[] {
				new Vector2( barUV.center.x, barUV.center.y ),
				new Vector2( barUV.center.x, barUV.yMin ),
				new Vector2( barUV.xMin, barUV.yMin ),
				new Vector2( barUV.xMin, barUV.center.y ),
				new Vector2( barUV.xMin, barUV.yMax ),
				new Vector2( barUV.center.x - tan * barUV.width * 0.5f, barUV.yMax ),
			};
			barFaces = new int[] {
				0, 1, 2,
				0, 2, 3,
				0, 3, 4,
				0, 4, 5,
			};
		}
		
		// The offset makes the background's local indices 0–3 point at its vertices after whatever
		// the arrays already held.
		int baseVertexOffset = verts != null ? verts.Length : 0;
		// The background covers only the left half of the rectangle and samples the left half of
		// backUV.
		IgUtils.ArrayAppend( ref verts, new Vector3[] {
			new Vector3(    -hSz.x,     -hSz.y, 0f ),
			new Vector3(    -hSz.x,     hSz.y, 0f ),
			new Vector3(         0,     hSz.y, 0f ),
			new Vector3(          0,     -hSz.y, 0f )
		});
		
		IgUtils.ArrayAppend( ref uvs, new Vector2[] {
			new Vector2( backUV.xMin, backUV.yMin ),
			new Vector2( backUV.xMin, backUV.yMax ),
			new Vector2( backUV.center.x, backUV.yMax ),
			new Vector2( backUV.center.x, backUV.yMin ),
		});
		IgUtils.ArrayAppend( ref colors, new Color[] {
			Color.white,
			Color.white,
			Color.white,
			Color.white,
		});
		AddFaces( ref faces, baseVertexOffset, new int[] {
			0, 1, 2,
			0, 2, 3
		});
		
		baseVertexOffset = verts != null ? verts.Length : 0;
		IgUtils.ArrayAppend( ref verts, barVerts );
		IgUtils.ArrayAppend( ref uvs, barUvs );
		// colors is grown to match the new vertex count, and only the bar's vertices take the bar
		// colour.
		IgUtils.ArrayGrow( ref colors, baseVertexOffset + barVerts.Length );
		IgUtils.ArrayFill( colors, baseVertexOffset, barVerts.Length, color );
		AddFaces( ref faces, baseVertexOffset, barFaces );
	}
	
	/// <summary>
	/// Appends triangle indices shifted by offset. For example, with 6 existing indices, offset 4
	/// and newFaces {0,1,2}, entries 6–8 become {4,5,6}.
	/// </summary>
	private static void AddFaces( ref int[] faces, int offset, int[] newFaces )
	{
		int baseOffset = faces != null ? faces.Length : 0;
		IgUtils.ArrayGrow( ref faces, baseOffset + newFaces.Length );
		for ( int i = 0; i < newFaces.Length; ++i ) faces[i + baseOffset] = newFaces[i] + offset;
	}
}
