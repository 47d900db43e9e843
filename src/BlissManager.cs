/*
 * Keeps a square grid of cells, each marked positive, negative or neutral by the circular
 * footprints of registered boosters, and turns it into a global alpha texture that shaders read as
 * "_BlissMap". Boosters queue the rectangles they touch, and Update merges them into one rectangle
 * per frame and rebuilds only that part of the grid. The rebuild widens a dirty rectangle in
 * texture space. UpdateBlissTexture then eases each dirty texel toward its cell's target and runs
 * again each frame until every texel has settled. Gameplay code reads the same grid through
 * GetBoost and GetBoostMultiplier.
 */
using UnityEngine;
using System.Collections.Generic;

public class BlissManager : MonoBehaviour {

	public static BlissManager _instance;

	List<Booster> boosters = new List<Booster>();
	private bool blissChange;

	public float boostEffectMultiplier = 2.0f;

	/// <summary>
	/// One int per cell: bit 1 marks positive bliss and bit 2 marks negative, so a cell reached by
	/// both reads 3 and GetBoost treats it as neutral.
	/// </summary>
	private int[] grid;
	public int baseBliss = 0;
	private float[] lastMap;
	private Color[] newMap;


	/// <summary>
	/// Dirty rectangle in texture coordinates (grid x or z plus gridSize). A min above its max
	/// means nothing is dirty.
	/// </summary>
	private int changeUMin = 0;
	private int changeUMax = 0;
	private int changeVMin = 0;
	private int changeVMax = 0;

	int gridSize = 100;
	public int blissRange = 1;
	public float blissChangeSpeed = 0.5f;
	Texture2D tex;

	public static BlissManager instance {
		get {
			if (!_instance)
				_instance = FindObjectOfType(typeof(BlissManager)) as BlissManager;
			return _instance;
		}
	}

	public void RegisterBooster (Booster b) {
		boosters.Add(b);
	}
	
	public void RemoveBooster (Booster b) {
		boosters.Remove(b);
	}



	/// <summary>
	/// Turns the cell's sign into a speed factor. With negative set the sign is flipped first, so a
	/// caller on the negative side gets boostEffectMultiplier on cells that read -1, and 1
	/// elsewhere.
	/// </summary>
	public float GetBoostMultiplier (Vector3 pos, bool negative) {
		int b = GetBoost(pos);
		if (negative) b = -b;

		if (b <= 0) {
			return 1.0f;
		} else {
			return boostEffectMultiplier;
		}
	}

	List<Rect> recalculate = new List<Rect>();

	public void QueueRecalculateBoost (Rect r) {
		recalculate.Add(r);
	}


	public void RecalculateBoost () {
		RecalculateBoost(new Rect(-gridSize,-gridSize,gridSize*2,gridSize*2));
	}

	/// <summary>
	/// Rebuilds every cell inside r from scratch: each enabled booster marks its cells in a cleared
	/// scratch array, and then baseBliss is ORed in and written over the grid. A disabled or
	/// removed booster is skipped here, so recalculating its old area is what erases its footprint.
	/// </summary>
	public void RecalculateBoost (Rect r) {

		if (grid == null) {
			grid = new int[gridSize*2*gridSize*2];
		}

		int[] areas = new int[gridSize*2*gridSize*2];

		int ymin = (int)r.yMin;
		int ymax = (int)r.yMax;

		int xmin = (int)r.xMin;
		int xmax = (int)r.xMax;

		if (xmin < -gridSize) xmin = -gridSize;
		if (xmax > gridSize) xmax = gridSize;
		if (ymin < -gridSize) ymin = -gridSize;
		if (ymax > gridSize) ymax = gridSize;

		foreach (Booster b in boosters) {

			if (!b) continue;

			if (!b.boostEnabled) continue;
			
			int rangeSq = b.range*b.range;

			Vector3 boostPos = b.GetIntPosition();
			int x0 = (int)boostPos.x;
			
			// The scan box runs from range+1 below the centre to range+2 above it, with exclusive
			// upper loop bounds. The strict diff < rangeSq test then keeps the disc: with range 10
			// and x0 0, cells -9..9 lie on the axis.
			int maxx = x0 + b.range + 2;
			int minx = x0 - b.range - 1;
			
			int z0 = (int)boostPos.z;
			
			int maxz = z0 + b.range + 2;
			int minz = z0 - b.range - 1;

			// Boosters whose box misses the rectangle are skipped; the rest are clipped so that
			// cells outside r stay unchanged.
			if (maxx < xmin || maxz < ymin || minx > xmax || minz > ymax) continue;

			if (minz < ymin) minz = ymin;
			if (minx < xmin) minx = xmin;
			if (maxz > ymax) maxz = ymax;
			if (maxx > xmax) maxx = xmax;


			for (int z=minz; z<maxz; z++) {
				for (int x=minx; x<maxx; x++) {

					int diff = (x - x0)*(x - x0) + (z - z0)*(z - z0);

					if (diff < rangeSq) {

						int state = 0;
						if (b.boostAmount > 0) state = 1;
						if (b.boostAmount < 0) state = 2;

						areas[BoostCoord(x, z)] = areas[BoostCoord(x, z)] | state;
					}
				}
			} 
		}
		for (int x=xmin; x<xmax; x++) {
			for (int z=ymin; z<ymax; z++) {
				int val = 0;
				if (baseBliss > 0) {
					val = 1;
				}
				if (baseBliss < 0) {
					val = 2;
				}
				grid[BoostCoord (x, z)] =  val | areas[BoostCoord (x, z)];
			}
		}

		// Widens the dirty rectangle to cover the rebuilt area so the texture pass revisits it.
		if (changeUMin > gridSize + xmin) {
			changeUMin = gridSize + xmin;
		}
		if (changeVMin > gridSize + ymin) {
			changeVMin = gridSize + ymin;
		}
		
		if (changeUMax < gridSize + xmax) {
			changeUMax = gridSize + xmax;
		}
		
		if (changeVMax < gridSize + ymax) {
			changeVMax = gridSize + ymax;
		}

		blissChange = true;
	}

	/// <summary>
	/// Clamps to ±(gridSize-1) and maps to a row-major index. With gridSize 100, cell (0,0) gives
	/// 100 + 100*200 = 20100.
	/// </summary>
	private int BoostCoord (int x, int z) {
		if (x > gridSize - 1) x = gridSize -1;
		if (z > gridSize - 1) z = gridSize -1;

		if (x < -(gridSize - 1)) x = -(gridSize -1);
		if (z < -(gridSize - 1)) z = -(gridSize -1);
		return x + gridSize+(z + gridSize) * gridSize * 2;
	}
	
	/// <summary>
	/// The small offset keeps positions that sit a hair below a whole number in that cell.
	/// </summary>
	public int GetBoost (Vector3 pos) {
		int x = Mathf.FloorToInt( pos.x + 0.001f);
		int z = Mathf.FloorToInt( pos.z + 0.001f);

		return GetBoost (x, z);
	}

	public int GetBoost (int coord) {
		int val = grid[coord];
		if (val == 1) {
			return 1;
		}

		if (val == 2) {
			return -1;
		}

		return 0;
	}

	public int GetBoost (int x, int z) {
		if (grid == null) {
			return 0;
		}
		int val = grid[BoostCoord (x,z)];

		if (val == 1) {
			return 1;
		}

		if (val == 2) {
			return -1;
		}

		return 0;
	}

	/// <summary>
	/// For each dirty texel the target alpha is (sign+1)/2, so -1, 0 and 1 give 0, 0.5 and 1. The
	/// texel moves toward it by at most blissChangeSpeed per second. Texels within 0.01 of the
	/// target snap to it, and blissChange stays set while any texel is still further off.
	/// </summary>
	public void UpdateBlissTexture () {

		int diam = gridSize*2;

		blissChange = false;

		float blissChangeAmount = Time.smoothDeltaTime * blissChangeSpeed;

		// Incase we change these values dynamically
		blissRange = 1;
		int blissMax = blissRange;
		int blissMin = -blissRange;

		for (int u = changeUMin; u < changeUMax; u++) {
			for (int v = changeVMin; v < changeVMax; v++) {
				int ind = u +v * diam;
				
				int val = GetBoost (ind);
				
				float target = Mathf.Clamp (val, blissMin, blissMax);
				target = (target + blissRange) / ((blissRange * 2));
				

				float col = target;
				float last = lastMap[ind];
				
				col = Mathf.MoveTowards (last, target, blissChangeAmount);
				
				if (target-col > 0.01f || target-col < -0.01f) {
					
					blissChange = true;
					
				} else {
					col = target;
				}
				lastMap[ind] = col;
				
				newMap[ind].a = col;
			}
		}

		tex.SetPixels(newMap);
		tex.Apply(false);
		Shader.SetGlobalTexture("_BlissMap", tex);
		Shader.SetGlobalFloat("_BlissMapSize", diam);

		// Once every texel has settled, the dirty rectangle is reset to empty so later rebuilds
		// start it afresh.
		if (!blissChange) {
			changeUMin = gridSize*2;
			changeUMax = 0;
			changeVMin = gridSize*2;
			changeVMax = 0;
		}
	}

	public void OnDrawGizmosSelected () {

		Gizmos.color = Color.yellow;
		Gizmos.DrawWireCube(Vector3.zero, new Vector3(gridSize*2, 1, gridSize*2));
	}

	public void Update () {

		// Queued areas wait while the time scale is near zero. Merging them into one bounding
		// rectangle costs a single rebuild per frame however many boosters moved.
		if (NetworkManager.timeScale > 0.001f) {
			if (recalculate.Count > 0) {
				Rect totalR = recalculate[0];
				for (int i=1;i<recalculate.Count;i++) {
					Rect r2 = recalculate[i];
					totalR.xMin = Mathf.Min (totalR.xMin, r2.xMin);
					totalR.xMax = Mathf.Max (totalR.xMax, r2.xMax);
					totalR.yMin = Mathf.Min (totalR.yMin, r2.yMin);
					totalR.yMax = Mathf.Max (totalR.yMax, r2.yMax);
				}

				RecalculateBoost (totalR);
				recalculate = new List<Rect>();
			}
			if (blissChange) {
				UpdateBlissTexture();
			}
		}
	}

	public void Awake () {
		int diam = gridSize*2;
		newMap = new Color[diam*diam*4];
		lastMap = new float[diam*diam*4];
		for (int i=0;i<lastMap.Length;i++) {
			lastMap[i] = 0.5f;
		}
		// Starts every texel at 0.5, the neutral value, to match lastMap.
		tex = new Texture2D(diam, diam, TextureFormat.Alpha8, false);
		Color fillCol = new Color(0.5f, 0.5f, 0.5f, 0.5f);
		for (int i=0; i < newMap.Length; i++) {
			newMap[i] = fillCol;
		}

		tex.SetPixels(newMap);

		tex.Apply(false);
		Shader.SetGlobalTexture("_BlissMap", tex);
	}

	public void Start () {
		// With the minimums left at 0, this marks the whole texture dirty for the first full
		// rebuild.
		changeVMax = gridSize*2;
		changeUMax = gridSize*2;
		RecalculateBoost();
	}
}
