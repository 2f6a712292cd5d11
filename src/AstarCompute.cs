/*
 * A* shortest-path search over the tiles registered in scopeDic, each keyed by its world position.
 * FindPath seeds g and f scores for every registered tile, then repeatedly expands the open tile
 * with the lowest f. GetNeighbors supplies each tile's walkable neighbours one unit away on the
 * four horizontal axes, and Heuristic supplies the estimate. When the end tile is picked,
 * ReconstructPath walks the cameFrom links back into a start-to-end list. The callers must fill
 * scopeDic with tiles at exact unit offsets, because every lookup compares Vector3 keys exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class AstarCompute : MonoBehaviour
{
    //存储所有导航试图块物体（key 为 vec3 类型的 世界坐标 ， value 为 物体）
    public Dictionary<Vector3, GameObject> scopeDic = new Dictionary<Vector3, GameObject>();

    /// <summary>
    /// Returns the tiles from start to end, both included, or null when the open set empties
    /// without reaching end. Every step costs 1, so the result has the fewest moves.
    /// </summary>
    public List<Vector3> FindPath(Vector3 start, Vector3 end)
    {
        HashSet<Vector3> openSet = new HashSet<Vector3>();
        HashSet<Vector3> closedSet = new HashSet<Vector3>();

        Vector3 current = start;

        //使用Dictionary来存储，从key 走到 value 是最近路线
        Dictionary<Vector3, Vector3> cameFrom = new Dictionary<Vector3, Vector3>();

        //计算当前格子的实际代价g
        Dictionary<Vector3, float> gScores = new Dictionary<Vector3, float>();
        //总代价（加上启发式估计的评分）
        Dictionary<Vector3, float> fScores = new Dictionary<Vector3, float>();

        //取出 所有 视图网格
        foreach (var tile in scopeDic.Keys)
        {
            // Seeding every known tile with MaxValue lets the gScores lookups below read any
            // neighbour, since neighbours always come from scopeDic keys.
            gScores[tile] = float.MaxValue;
            fScores[tile] = float.MaxValue;
        }
        // Start is set after the loop, so it gets scores even when it is not a key in scopeDic.
        gScores[start] = 0;
        fScores[start] = Heuristic(start, end);

        openSet.Add(start);

        while (openSet.Count > 0)
        {

            //取出 f 最小格子
            current = GetLowestFValue(openSet, fScores);
            // The search stops as soon as end is the cheapest open tile. If start equals end, the
            // result is a one-element path.
            if (current == end)
            {
                return ReconstructPath(cameFrom, end);
            }

            openSet.Remove(current);
            closedSet.Add(current);
            //记录cameFrom，保存路径
            foreach (var neighbor in GetNeighbors(current))
            {
                // Closed tiles are skipped because the unit cost and the Manhattan estimate mean
                // they already hold their best g.
                if (closedSet.Contains(neighbor))
                {
                    continue;
                }

                //相邻格子的实际代价 gScore 加 1
                float tentativeGScore = gScores[current] + 1;

                //放入openList
                if (!openSet.Contains(neighbor) || tentativeGScore < gScores[neighbor])
                {
                    cameFrom[neighbor] = current;
                    gScores[neighbor] = tentativeGScore;
                    fScores[neighbor] = gScores[neighbor] + Heuristic(neighbor, end);

                    if (!openSet.Contains(neighbor))
                    {
                        openSet.Add(neighbor);
                    }
                }
            }

        }
        // This runs only on failure. It logs whether start and end are registered tiles, which
        // tells an unknown tile apart from a walled-off one.
        Debug.Log("Start A*" + start + " " + end);
        Debug.Log(scopeDic.TryGetValue(start, out _)+ ":" + scopeDic.TryGetValue(end, out _));
        return null;
    }

    // 获取 F 评分最小的格子
    private Vector3 GetLowestFValue(HashSet<Vector3> set, Dictionary<Vector3, float> fScores)
    {
        // The set is never empty here, because FindPath calls this only while openSet.Count > 0.
        Vector3 lowest = new Vector3();
        float MinValue = float.MaxValue;
        foreach (var point in set)
        {
            // The strict comparison keeps the first tile found in the HashSet's iteration order
            // when f values tie.
            if (fScores[point] < MinValue)
            {
                lowest = point;
                MinValue = fScores[point];
            }
        }
        return lowest;
    }

    // 获取当前格子的邻居格子
    private HashSet<Vector3> GetNeighbors(Vector3 current)
    {
        HashSet<Vector3> neighbors = new HashSet<Vector3>();

        Vector3[] neighborDirections = new Vector3[]
        {
                Vector3.right, Vector3.left, Vector3.forward, Vector3.back
        };

        foreach (var direction in neighborDirections)
        {
            Vector3 neighborPosition = current + direction;
            // A position counts as a neighbour only if it is registered and its ScopeEffect is not
            // an obstacle. Off-grid positions are dropped without a GetComponent call, and every
            // tile must carry ScopeEffect.
            if (scopeDic.ContainsKey(neighborPosition) && !scopeDic[neighborPosition].GetComponent<ScopeEffect>().IsObstacle)
            {
                neighbors.Add(neighborPosition);
            }
        }

        return neighbors;
    }
    /// <summary>
    /// 重构路径，沿cameFrom逆向取 neighbor 放入列表，到开始结束
    /// </summary>
    /// <param name="cameFrom"></param>
    /// <param name="current"></param>
    /// <returns></returns>
    private List<Vector3> ReconstructPath(Dictionary<Vector3, Vector3> cameFrom, Vector3 current)
    {
        List<Vector3> path = new List<Vector3>();
        while (cameFrom.ContainsKey(current))
        {
            path.Add(current);
            //逆向追溯
            current = cameFrom[current];
        }
        path.Add(current);
        //先进后出，逆转步骤
        path.Reverse();
        return path;
    }
    /// <summary>
    /// 估算 h 代价（曼哈顿距离，忽略 y 轴）
    /// 否则原本需要走的空格可能会加上障碍物高度，计算错误
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    private float Heuristic(Vector3 a, Vector3 b)
    {
        // For a=(0,0,0) and b=(3,1,-2), this gives 3+2=5.
        return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.z - b.z);
    }
}
