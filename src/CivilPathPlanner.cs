/*
 * Finds a walkable route between two points by running A* over a temporary grid laid across the
 * rectangle around start and goal. Cells are probed only when reached, with a downward raycast for
 * ground and a capsule overlap for body room. TryBuildPath checks a per-frame time budget shared
 * by all callers, times RunSearch with a static stopwatch and charges the elapsed time back
 * afterwards. RunSearch walks the parent chain from the goal cell back into a raw list, and Smooth
 * then shortcuts it wherever a sampled straight segment is clear. Every search shares the same
 * static buffers, heap, stopwatch and hit arrays, so calls cannot overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Hearthfolk;
/// <summary>
/// Steering, acceleration and animation are handled elsewhere. The planner here ONLY chooses the
/// waypoints of a physically walkable route.
/// </summary>
internal static class CivilPathPlanner
{
    /// <summary>
    /// Grid spacing before coarsening; RunSearch enlarges it when the grid would exceed 11000
    /// cells.
    /// </summary>
    private const float BaseCellSize = 0.82f;
    private const float BodyRadius = 0.34f;
    /// <summary>
    /// Largest height change allowed between adjacent cells, or between consecutive samples of a
    /// straight segment.
    /// </summary>
    private const float MaxStepHeight = 0.85f;
    private const int MaxExpandedNodes = 4000;
    /// <summary>
    /// Per-search limit, read from SearchClock only every BudgetCheckInterval expansions so the
    /// clock is consulted rarely.
    /// </summary>
    private const float MaxSearchMilliseconds = 6f;
    /// <summary>
    /// Total planner time allowed in one frame across all searches; once it is used up,
    /// TryBuildPath refuses until the next frame.
    /// </summary>
    private const float FrameBudgetMilliseconds = 8f;
    private const int BudgetCheckInterval = 64;
    /// <summary>
    /// How many raw waypoints ahead Smooth tries to reach in one straight segment.
    /// </summary>
    private const int MaxSmoothingLookahead = 12;

    /// <summary>
    /// Score is cost so far plus straight XZ distance to the goal. A cell may sit in the heap
    /// several times; stale copies are skipped through the closed flag.
    /// </summary>
    private readonly struct HeapEntry
    {
        internal readonly int Node;
        internal readonly float Score;
        internal HeapEntry(int node, float score) { Node = node; Score = score; }
    }

    /// <summary>
    /// Binary min-heap over <see cref="HeapEntry"/>, kept in a reusable list so the planner's
    /// open set is not reallocated per query.
    /// </summary>
    private sealed class MinHeap
    {
        private readonly List<HeapEntry> _items = new List<HeapEntry>();

        internal int Count => _items.Count;
        internal void Clear() => _items.Clear();

        /// <summary>
        /// Sift-up: parents with higher scores move down into the hole, and the entry is written
        /// once where the climb stops.
        /// </summary>
        internal void Push(HeapEntry entry)
        {
            _items.Add(entry);
            int child = _items.Count - 1;
            while (child > 0)
            {
                int parent = (child - 1) / 2;
                if (_items[parent].Score <= entry.Score) break;
                _items[child] = _items[parent];
                child = parent;
            }
            _items[child] = entry;
        }

        /// <summary>
        /// Count must be above zero. The last item fills the root hole and sinks past smaller
        /// children; when removing it empties the list, the root was that item and is returned
        /// directly.
        /// </summary>
        internal HeapEntry Pop()
        {
            HeapEntry result = _items[0];
            HeapEntry moved = _items[_items.Count - 1];
            _items.RemoveAt(_items.Count - 1);
            if (_items.Count == 0) return result;
            int parent = 0;
            while (true)
            {
                int left = parent * 2 + 1;
                if (left >= _items.Count) break;
                int right = left + 1;
                int child = right < _items.Count && _items[right].Score < _items[left].Score ? right : left;
                if (_items[child].Score >= moved.Score) break;
                _items[parent] = _items[child];
                parent = child;
            }
            _items[parent] = moved;
            return result;
        }
    }

    private static readonly Stopwatch SearchClock = new Stopwatch();
    /// <summary>
    /// Starts at -1 so the first budget call of any frame resets the counter.
    /// </summary>
    private static int _budgetFrame = -1;
    private static float _budgetUsedMilliseconds;

    /// <summary>
    /// The budget is only checked before a search starts, so one frame's total can run past 8 ms by
    /// the length of the last search.
    /// </summary>
    internal static bool HasFrameBudget()
    {
        if (Time.frameCount != _budgetFrame)
        {
            _budgetFrame = Time.frameCount;
            _budgetUsedMilliseconds = 0f;
        }
        return _budgetUsedMilliseconds < FrameBudgetMilliseconds;
    }

    /// <summary>
    /// Also resets on a frame change, so time spent across a frame boundary is charged to the new
    /// frame.
    /// </summary>
    private static void ChargeFrameBudget(float milliseconds)
    {
        if (Time.frameCount != _budgetFrame)
        {
            _budgetFrame = Time.frameCount;
            _budgetUsedMilliseconds = 0f;
        }
        _budgetUsedMilliseconds += milliseconds;
    }

    private static readonly int ObstacleMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain");
    /// <summary>
    /// NonAlloc queries fill at most 32 slots; any further hits are dropped.
    /// </summary>
    private static readonly RaycastHit[] GroundHits = new RaycastHit[32];
    private static readonly Collider[] ClearanceHits = new Collider[32];
    /// <summary>
    /// Per-cell arrays indexed as z * width + x, sized by EnsureBuffers.
    /// </summary>
    private static bool[] _evaluated = Array.Empty<bool>();
    private static bool[] _walkable = Array.Empty<bool>();
    private static bool[] _closed = Array.Empty<bool>();
    private static float[] _heights = Array.Empty<float>();
    private static float[] _costs = Array.Empty<float>();
    private static int[] _parents = Array.Empty<int>();
    private static readonly MinHeap Heap = new MinHeap();

    /// <summary>
    /// New arrays come zeroed, hence the early return. Reused arrays only clear their first total
    /// entries; costs and parents are refilled by RunSearch. For example, 3000 cells allocate 4096.
    /// </summary>
    private static void EnsureBuffers(int total)
    {
        if (_evaluated.Length < total)
        {
            int capacity = Mathf.NextPowerOfTwo(total);
            _evaluated = new bool[capacity];
            _walkable = new bool[capacity];
            _closed = new bool[capacity];
            _heights = new float[capacity];
            _costs = new float[capacity];
            _parents = new int[capacity];
            return;
        }
        Array.Clear(_evaluated, 0, total);
        Array.Clear(_walkable, 0, total);
        Array.Clear(_closed, 0, total);
        Array.Clear(_heights, 0, total);
    }

    /// <summary>
    /// Under 1.25 m in XZ, the goal alone is returned without any probing. Otherwise this returns
    /// false with null waypoints when the frame budget is spent or no route is found.
    /// </summary>
    internal static bool TryBuildPath(Vector3 start, Vector3 goal, Transform mover, string actor,
        out List<Vector3> waypoints)
    {
        waypoints = null;
        float direct = Utils.DistanceXZ(start, goal);
        if (direct < 1.25f)
        {
            waypoints = new List<Vector3> { goal };
            return true;
        }
        // A search casts rays across many grid cells, so the planner is time-sliced per frame.
        if (!HasFrameBudget()) return false;
        SearchClock.Restart();
        // The finally block charges the search time even if RunSearch throws.
        try { return RunSearch(start, goal, mover, actor, direct, out waypoints); }
        finally
        {
            SearchClock.Stop();
            ChargeFrameBudget((float)SearchClock.Elapsed.TotalMilliseconds);
        }
    }

    private static bool RunSearch(Vector3 start, Vector3 goal, Transform mover, string actor,
        float directDistance, out List<Vector3> waypoints)
    {
        waypoints = null;
        // For example, a direct distance of 20 m gives a margin of 11.6 m beyond both ends; 5 m is
        // raised to 8 m and 50 m capped at 24 m.
        float margin = Mathf.Clamp(directDistance * 0.58f, 8f, 24f);
        float minX = Mathf.Min(start.x, goal.x) - margin;
        float maxX = Mathf.Max(start.x, goal.x) + margin;
        float minZ = Mathf.Min(start.z, goal.z) - margin;
        float maxZ = Mathf.Max(start.z, goal.z) + margin;
        float cellSize = BaseCellSize;
        // For a 20 m trip along x: a span of 43.2 / 0.82 rounds up to 53, plus one gives 54
        // columns; a span of 23.2 gives 30 rows, so 1620 cells.
        int width = Mathf.CeilToInt((maxX - minX) / cellSize) + 1;
        int height = Mathf.CeilToInt((maxZ - minZ) / cellSize) + 1;
        int total = width * height;
        if (total > 11000)
        {
            // Scaling by the square root of the overflow brings the count to about 11000; 22000
            // cells multiply the size by about 1.414. Rounding up can leave the total slightly
            // above 11000.
            cellSize *= Mathf.Sqrt(total / 11000f);
            width = Mathf.CeilToInt((maxX - minX) / cellSize) + 1;
            height = Mathf.CeilToInt((maxZ - minZ) / cellSize) + 1;
            total = width * height;
        }
        EnsureBuffers(total);
        bool[] evaluated = _evaluated, walkable = _walkable, closed = _closed;
        float[] heights = _heights, costs = _costs;
        int[] parents = _parents;
        for (int i = 0; i < total; i++) { costs[i] = float.MaxValue; parents[i] = -1; }
        // The start snaps to the nearest cell and is taken as walkable at start.y without probing,
        // so the search can begin even where no ground is hit.
        int sx = Mathf.Clamp(Mathf.RoundToInt((start.x - minX) / cellSize), 0, width - 1);
        int sz = Mathf.Clamp(Mathf.RoundToInt((start.z - minZ) / cellSize), 0, height - 1);
        int startNode = sz * width + sx;
        evaluated[startNode] = true; walkable[startNode] = true; heights[startNode] = start.y;
        costs[startNode] = 0f;
        MinHeap heap = Heap;
        heap.Clear();
        heap.Push(new HeapEntry(startNode, directDistance));
        int expanded = 0;
        int goalNode = -1;
        bool budgetExhausted = false;
        Vector2Int[] neighbours =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
            new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1)
        };
        // The search stops when the open set empties or 4000 cells have been expanded.
        while (heap.Count > 0 && expanded < MaxExpandedNodes)
        {
            HeapEntry current = heap.Pop();
            int node = current.Node;
            // Only the first pop of a cell counts; later copies carry worse scores.
            if (closed[node]) continue;
            closed[node] = true;
            ++expanded;
            if (expanded % BudgetCheckInterval == 0
                && SearchClock.Elapsed.TotalMilliseconds > MaxSearchMilliseconds)
            { budgetExhausted = true; break; }
            int cx = node % width;
            int cz = node / width;
            Vector3 currentPoint = GridPoint(cx, cz, minX, minZ, cellSize, heights[node]);
            // The goal need not lie on the grid. A cell within 1.5 cells of it (1.23 m at the base
            // size) finishes only if a straight walk to the exact goal is clear.
            if (Utils.DistanceXZ(currentPoint, goal) <= cellSize * 1.5f
                && SegmentClear(currentPoint, goal, mover, cellSize))
            { goalNode = node; break; }
            for (int n = 0; n < neighbours.Length; ++n)
            {
                Vector2Int offset = neighbours[n];
                int nx = cx + offset.x, nz = cz + offset.y;
                if (nx < 0 || nx >= width || nz < 0 || nz >= height) continue;
                int neighbour = nz * width + nx;
                if (closed[neighbour]) continue;
                // Neighbours are probed around the current cell's height, so over layered ground
                // the surface nearest the current level is chosen.
                float expectedHeight = heights[node];
                if (!EvaluateNode(neighbour, nx, nz, minX, minZ, cellSize, expectedHeight, mover,
                                  evaluated, walkable, heights)) continue;
                // A diagonal move also needs both orthogonal cells passable, which stops the route
                // cutting a corner between two obstacles.
                if (offset.x != 0 && offset.y != 0)
                {
                    int adjacentA = cz * width + nx, adjacentB = nz * width + cx;
                    if (!EvaluateNode(adjacentA, nx, cz, minX, minZ, cellSize, expectedHeight, mover,
                                      evaluated, walkable, heights)
                        || !EvaluateNode(adjacentB, cx, nz, minX, minZ, cellSize, expectedHeight, mover,
                                         evaluated, walkable, heights)) continue;
                }
                // A straight step of 0.82 that climbs 0.4 costs 0.82 + 0.6 = 1.42.
                float step = offset.x != 0 && offset.y != 0 ? cellSize * 1.414214f : cellSize;
                float climbPenalty = Mathf.Abs(heights[neighbour] - heights[node]) * 1.5f;
                float tentative = costs[node] + step + climbPenalty;
                if (tentative >= costs[neighbour]) continue;
                costs[neighbour] = tentative; parents[neighbour] = node;
                Vector3 neighbourPoint = GridPoint(nx, nz, minX, minZ, cellSize, heights[neighbour]);
                heap.Push(new HeapEntry(neighbour, tentative + Utils.DistanceXZ(neighbourPoint, goal)));
            }
        }
        // Failures go through the throttled navigation log.
        if (goalNode < 0)
        {
            Diagnostics.Navigation($"Hearthfolk[planner]: {actor} no physical route "
                + $"({directDistance:0.0}m, expanded={expanded}"
                + (budgetExhausted ? ", budget exhausted" : string.Empty) + ")");
            return false;
        }
        // Built backwards: goal, goal cell, and cells up to but excluding the start cell, then the
        // real start; reversing puts the start first.
        List<Vector3> raw = new List<Vector3> { goal };
        for (int current = goalNode; current >= 0 && current != startNode; current = parents[current])
        {
            int cx = current % width;
            int cz = current / width;
            raw.Add(GridPoint(cx, cz, minX, minZ, cellSize, heights[current]));
        }
        raw.Add(start);
        raw.Reverse();
        waypoints = Smooth(raw, mover, cellSize);
        // Smooth's first point is the start itself, at distance zero, so it is removed and the
        // list begins at the first point to walk to.
        if (waypoints.Count > 0 && Utils.DistanceXZ(waypoints[0], start) < 0.65f) waypoints.RemoveAt(0);
        Diagnostics.Navigation($"Hearthfolk[planner]: {actor} physical route "
            + $"{directDistance:0.0}m with {waypoints.Count} waypoint(s), expanded={expanded}");
        // When the search succeeded, the goal is always the last point, because Smooth always ends
        // on the raw list's last element.
        return waypoints.Count > 0;
    }

    /// <summary>
    /// Tries the desired point, then eight directions at 0.45, 0.85 and 1.25, all directions at one
    /// radius before the next. The first candidate with ground within 2.5 of desired.y and body
    /// room wins; on failure the point stays as desired.
    /// </summary>
    internal static bool TryProjectWalkPoint(Vector3 desired, Transform mover, out Vector3 point)
    {
        Vector3[] directions =
        {
            Vector3.zero, Vector3.forward, Vector3.back, Vector3.right, Vector3.left,
            new Vector3(1f, 0f, 1f).normalized, new Vector3(1f, 0f, -1f).normalized,
            new Vector3(-1f, 0f, 1f).normalized, new Vector3(-1f, 0f, -1f).normalized
        };
        float[] radii = { 0f, 0.45f, 0.85f, 1.25f };
        foreach (float radius in radii)
        {
            foreach (Vector3 direction in directions)
            {
                // At radius zero, every direction gives the same point, so only one probe is made.
                if (radius == 0f && direction != Vector3.zero) continue;
                Vector3 candidate = desired + direction * radius;
                if (!TryGround(candidate, desired.y, out float ground)
                    || Mathf.Abs(ground - desired.y) > 2.5f) continue;
                point = new Vector3(candidate.x, ground, candidate.z);
                if (HasBodyClearance(point, mover)) return true;
            }
        }
        point = desired;
        return false;
    }

    /// <summary>
    /// A cached cell is still compared with this caller's height, so a cell reached from one side
    /// can be refused as a step from another.
    /// </summary>
    private static bool EvaluateNode(int node, int x, int z, float minX, float minZ, float cellSize,
        float expectedHeight, Transform mover, bool[] evaluated, bool[] walkable, float[] heights)
    {
        if (evaluated[node])
            return walkable[node] && Mathf.Abs(heights[node] - expectedHeight) <= MaxStepHeight;
        Vector3 point = GridPoint(x, z, minX, minZ, cellSize, expectedHeight);
        // Only a cell found within a step is cached: which ground a probe finds, and whether it is a step,
        // depend on the neighbour probing.
        if (!TryGround(point, expectedHeight, out float height)
            || Mathf.Abs(height - expectedHeight) > MaxStepHeight) return false;
        evaluated[node] = true;
        heights[node] = height;
        walkable[node] = HasBodyClearance(new Vector3(point.x, height, point.z), mover);
        return walkable[node];
    }

    private static Vector3 GridPoint(int x, int z, float minX, float minZ, float cellSize, float y)
        => new Vector3(minX + x * cellSize, y, minZ + z * cellSize);

    /// <summary>
    /// The ray spans 2.2 above to 2.6 below the expected height. It skips characters and surfaces
    /// whose normal dot with up is below 0.55, keeps the hit nearest the expected height, and
    /// otherwise falls back to the zone system's ground height.
    /// </summary>
    private static bool TryGround(Vector3 point, float expectedHeight, out float height)
    {
        height = 0f;
        int count = Physics.RaycastNonAlloc(new Vector3(point.x, expectedHeight + 2.2f, point.z),
            Vector3.down, GroundHits, 4.8f, ObstacleMask, QueryTriggerInteraction.Ignore);
        float bestScore = float.MaxValue;
        bool found = false;
        for (int i = 0; i < count; ++i)
        {
            RaycastHit hit = GroundHits[i];
            if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null
                || Vector3.Dot(hit.normal, Vector3.up) < 0.55f) continue;
            float score = Mathf.Abs(hit.point.y - expectedHeight);
            if (score >= bestScore) continue;
            height = hit.point.y;
            bestScore = score;
            found = true;
        }
        if (found) return true;
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out height);
    }

    /// <summary>
    /// The capsule runs 0.48 to 1.55 above the ground with radius 0.34, so its lowest point is
    /// about 0.14 up. It ignores the mover's own colliders, characters, terrain heightmaps and
    /// anything topping out within 0.28 of the ground.
    /// </summary>
    private static bool HasBodyClearance(Vector3 ground, Transform mover)
    {
        Vector3 lower = ground + Vector3.up * 0.48f;
        Vector3 upper = ground + Vector3.up * 1.55f;
        int count = Physics.OverlapCapsuleNonAlloc(lower, upper, BodyRadius, ClearanceHits,
            ObstacleMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; ++i)
        {
            Collider collider = ClearanceHits[i];
            if (collider == null || (mover != null && collider.transform.IsChildOf(mover))
                || collider.GetComponentInParent<Character>() != null
                || collider.GetComponentInParent<Heightmap>() != null
                || collider.bounds.max.y <= ground.y + 0.28f) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Samples every 0.62 cells, carrying the found height forward so slopes are followed. At cell
    /// size 0.82, 5 m gives ten samples; the from point itself is not probed.
    /// </summary>
    private static bool SegmentClear(Vector3 from, Vector3 to, Transform mover, float cellSize)
    {
        float distance = Utils.DistanceXZ(from, to);
        int steps = Mathf.Max(1, Mathf.CeilToInt(distance / (cellSize * 0.62f)));
        float groundHeight = from.y;
        for (int step = 1; step <= steps; ++step)
        {
            float t = (float)step / steps;
            Vector3 sample = Vector3.Lerp(from, to, t);
            if (!TryGround(sample, groundHeight, out float height)
                || Mathf.Abs(height - groundHeight) > MaxStepHeight
                || !HasBodyClearance(new Vector3(sample.x, height, sample.z), mover)) return false;
            groundHeight = height;
        }
        return true;
    }

    /// <summary>
    /// Greedy: from each kept point it tries the farthest raw point up to 12 ahead, down to two
    /// ahead. The first clear segment wins; otherwise the adjacent raw point is kept unchecked. raw
    /// must not be empty.
    /// </summary>
    private static List<Vector3> Smooth(IReadOnlyList<Vector3> raw, Transform mover, float cellSize)
    {
        List<Vector3> result = new List<Vector3>();
        int index = 0;
        result.Add(raw[0]);
        while (index < raw.Count - 1)
        {
            int next = index + 1;
            int maxLook = Mathf.Min(raw.Count - 1, index + MaxSmoothingLookahead);
            for (int candidate = maxLook; candidate > index + 1; --candidate)
            {
                if (!SegmentClear(raw[index], raw[candidate], mover, cellSize)) continue;
                next = candidate;
                break;
            }
            result.Add(raw[next]);
            index = next;
        }
        return result;
    }

    /// <summary>
    /// Horizontal length only, from start through each point; an empty path gives zero.
    /// </summary>
    internal static float PathLength(IReadOnlyList<Vector3> path, Vector3 start)
    {
        float total = 0f;
        Vector3 previous = start;
        foreach (Vector3 point in path)
        {
            total += Utils.DistanceXZ(previous, point);
            previous = point;
        }
        return total;
    }
}
