/*
 * Drives one highlightable range tile for moving or attacking. Its tag picks the scope kind, mouse
 * hover and selection calls recolor the sprite, and the cooldown calls gray it out.
 * CollisionDetectionUp checks for an overlapping obstacle or ground collider and snaps the tile
 * onto the ground's top. Otherwise it falls back to CollisionDetectionDown, which lifts the tile
 * and casts a ray along -transform.forward. Move tiles that land on ground are reported through
 * playerChoose.UpdateDict.
 */
using System;
using Unity.Netcode;
using UnityEngine;

public class ScopeEffect : NetworkBehaviour
{
    SpriteRenderer spriteRenderer;
    /// <summary>
    /// Counts OnRoadChoose calls not yet matched by OnRoadExit. With two chooses and one exit, the
    /// tile stays yellow.
    /// </summary>
    private int ChooseCount = 0;
    private bool isMouseDown = false;
    private BoxCollider boxCollider;
    public PlayerChoose playerChoose;
    public bool IsObstacle = false;
    private ScopeType scopeType;

    public bool inCD = false;
    public float CrossingHeight = 3f;
    private void Awake()
    {
        boxCollider = GetComponent<BoxCollider>();
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

    private void Start()
    {
        switch (transform.tag)
        {
            case "RoadScope"://如果检测到物体为路面
                scopeType = ScopeType.Move;
                break;
            case "AttackScope":
                scopeType = ScopeType.Attack;
                break;
            // Tags other than these leave scopeType at its default value, Move.
            default:
                break;
        }
    }

    private void OnMouseEnter()
    {
        // Hover whitening is skipped while the tile is selected, hidden as an obstacle or in
        // cooldown, so those colors are not overwritten.
        if (!isMouseDown && !IsObstacle && !inCD)
            spriteRenderer.color = Color.white;
    }
    private void OnMouseExit()
    {
        if(!isMouseDown && !IsObstacle && !inCD)
        {
            spriteRenderer.color = new Color(0.2215379f, 0.529485f, 0.9245283f); //(56, 135, 236)
        }
    }

    public void InCountCD()
    {
        spriteRenderer.color = new Color(0.7529f, 0.7529f, 0.7529f);
        // Setting inCD also blocks hover recoloring until OutCountCD runs.
        inCD = true;
    }

    public void OutCountCD()
    {
        inCD = false;
        spriteRenderer.color = new Color(0.2215379f, 0.529485f, 0.9245283f);
    }


    public void OnRoadChoose()
    {
        isMouseDown = true;
        ChooseCount++;
        spriteRenderer.color = Color.yellow;
    }

    public void OnRoadExit()
    {
        ChooseCount--;
        // Only the exit that brings the count back to zero restores the default blue and
        // re-enables hover effects.
        if (ChooseCount == 0)
        {
            isMouseDown = false;
            spriteRenderer.color = new Color(0.2215379f, 0.529485f, 0.9245283f); //(56, 135, 236)
            
                
        }
    }

    public void CollisionDetectionDown()
    {
        IsObstacle = false;
        spriteRenderer.color = new Color(0.2215379f, 0.529485f, 0.9245283f); //(56, 135, 236)
        transform.localPosition = new Vector3(transform.localPosition.x, 100f, transform.localPosition.z);  //先把高度重置到100防止碰撞体积无法包裹落下的路面
        Vector3 direction = -transform.forward;
        RaycastHit[] hits;
        // The ray hits only colliders on the Ground layer within 150 units.
        hits = Physics.RaycastAll(transform.position, direction, 150, LayerMask.GetMask("Ground"));
        // RaycastAll has no fixed order: the nearest surface first
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        if (hits.Length != 0)
        {
            // The hit height is rounded to two decimals and lifted 0.01 above the surface: a hit
            // at y = 2.3468 gives Round(234.68) / 100 = 2.35, plus 0.01, which is 2.36.
            transform.position = new Vector3(transform.position.x, Mathf.Round(hits[0].point.y* 100f)/100f + 0.01f, transform.position.z);
            if (gameObject.tag.Equals("RoadScope"))
            {
                playerChoose.UpdateDict(gameObject, scopeType);
            }
        }
        else
        {
            // With no ground found, the tile is marked as an obstacle and made fully transparent.
            IsObstacle = true;
            spriteRenderer.color = new Color(0, 0, 0, 0);
            return;
        }
    }

    public void CollisionDetectionUp()  //鼠标抬起后触发的障碍物范围检测
    {
        IsObstacle = false;
        spriteRenderer.color = new Color(0.2215379f, 0.529485f, 0.9245283f); //(56, 135, 236)
        Collider[] colliders = Physics.OverlapSphere(transform.position + new Vector3(0, 0.5f, 0), 0.45f);  //返回需要位置的碰撞体检查
        if (colliders.Length != 0)
        {
            // Only the first collider returned decides the outcome; any others are ignored.
            if (colliders[0].gameObject.layer.Equals(LayerMask.NameToLayer("Obstacles")))
            {
                IsObstacle = true;
                spriteRenderer.color = new Color(0f, 0f, 0f, 0f);
                return;
            }
            else if (colliders[0].gameObject.layer.Equals(LayerMask.NameToLayer("Ground")))
            {
                // Top of the ground collider's bounds.
                float height = colliders[0].bounds.max.y;
                // Uses the same two-decimal rounding and 0.01 lift as the raycast path.
                transform.position = new Vector3(transform.position.x, Mathf.Round(height * 100f) / 100f + 0.01f, transform.position.z);
                if (gameObject.tag.Equals("RoadScope"))  //如果为MoveScope则加入字典
                {
                    playerChoose.UpdateDict(gameObject, scopeType);
                }
                Debug.Log("检测到障碍物" + colliders[0].transform.name + "高度" + colliders[0].bounds.size.y + " " + transform.name);
                
                return;
            }
        }
        // With nothing overlapping, or neither ground nor obstacle first, falls back to the
        // downward raycast.
        CollisionDetectionDown();
    }
}
