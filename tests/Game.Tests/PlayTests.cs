/*
 * Tests on the host's own piece in a match with no other player. They cover range tile colours
 * while Q or W is held, walks along A* paths with charge refills, bullets and their cool-downs,
 * death and respawn, collect and commit scoring, and camera zoom and pan. Each test starts with
 * StartMatch and then drives input through Run commands and frame counts. Click holds a key,
 * points at a tile, presses and releases, then waits a number of frames so the action can play
 * out.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PlayTests : MatchTest
{
    /// <summary>
    /// Colours the tests expect for move tiles within and beyond the move count.
    /// </summary>
    static readonly Color Blue = new Color(0.2215379f, 0.529485f, 0.9245283f), Grey = new Color(0.7529f, 0.7529f, 0.7529f);

    /// <summary>
    /// Single throws unless exactly one tile under RoadScope matches the tag and the exact x and z.
    /// </summary>
    static SpriteRenderer Tile(float x, float z, string tag = "RoadScope") => Children(Find("RoadScope").transform)
        .Single(t => t.CompareTag(tag) && t.position.x == x && t.position.z == z).GetComponent<SpriteRenderer>();

    static Text Text(string path) => Find<Text>($"{Panel}/{path}");
    static Image Image(string path) => Find<Image>($"{Panel}/{path}");

    /// <summary>Clicks a tile with Q (move) or W (attack) held, and lets the move or attack play.</summary>
    void Click(string key, float x, float z, int frames = 70)
    {
        Run("key " + key, $"mouse {x} {z}", "press 0", "up " + key);
        Frames(frames);
    }

    [Fact]
    public void HoldingQOrWShowsTheRangeAndTheMouseWhitensABlueTile()
    {
        StartMatch();
        Run("key Q");
        Assert.Equal((true, Blue), (Tile(3, -6).enabled, Tile(3, -6).color)); // 2 steps: within the move count
        Assert.Equal((true, Grey), (Tile(4, -6).enabled, Tile(4, -6).color)); // 3 steps: beyond it
        Assert.False(Tile(1, -5).enabled); // the hole
        Run("mouse 3 -6");
        Assert.Equal(Color.white, Tile(3, -6).color);
        Run("mouse 4 -6");
        Assert.Equal((Blue, Grey), (Tile(3, -6).color, Tile(4, -6).color));
        Run("up Q");
        // Releasing Q hides every tile.
        Assert.DoesNotContain(Children(Find("RoadScope").transform), t => t.GetComponent<SpriteRenderer>().enabled);

        Run("key W", "mouse 1 -8");
        Assert.True(Tile(3, -6, "AttackScope").enabled);
        Assert.Equal(Color.white, Tile(1, -8, "AttackScope").color);
        Run("up W");
        Assert.DoesNotContain(Children(Find("RoadScope").transform), t => t.GetComponent<SpriteRenderer>().enabled);
    }

    [Fact]
    public void ClickingABlueMoveTileWalksTheAStarPath()
    {
        StartMatch();
        Transform piece = Piece(0);
        Click("Q", 4, -6, 5); // grey: nothing
        Assert.Equal(new Vector3(1, 0.51f, -6), piece.position);
        (int, int)[] walls = { (2, -6), (4, -6), (3, -5), (3, -7) };
        // Walling all four neighbours of (3, -6) leaves it blue but unreachable.
        foreach (var (x, z) in walls) Tile(x, z).GetComponent<ScopeEffect>().IsObstacle = true;
        Click("Q", 3, -6, 5); // walled off: no path
        foreach (var (x, z) in walls) Tile(x, z).GetComponent<ScopeEffect>().IsObstacle = false;
        // The walls are lifted again, and the tile is still blue.
        Assert.Equal(Blue, Tile(3, -6).color);

        Click("Q", 2, -5); // Commit, 2 steps round the hole
        Assert.Equal("0", Text("MyInfos/Q/Count").text);
        Assert.True(piece.position == new Vector3(2, 0.51f, -5));
        Assert.True(Find("RoadScope").transform.position == piece.position);
        Assert.True(Tile(1, -5).GetComponent<ScopeEffect>().IsObstacle);
        Assert.Equal(1.51, Tile(0, -5).transform.position.y, 3);
        // Standing on the Commit tile fills the R timer image.
        Assert.Equal(1, Image("MyInfos/R/Timer").fillAmount);
        // Each Q charge returns after about 120 frames: one by frame 121, the second 120 frames
        // later.
        Frames(121);
        Assert.Equal("1", Text("MyInfos/Q/Count").text);
        Frames(120);
        Assert.Equal("2", Text("MyInfos/Q/Count").text);

        Click("Q", 3, -5); // a plain tile darkens the backpack
        Assert.Equal(0, Image("MyInfos/R/Timer").fillAmount);
    }

    [Fact]
    public void APieceWalksItsPathTileByTileFacingEachStep()
    {
        StartMatch();
        Transform piece = Piece(0);
        Click("Q", 2, -5, 20); // east, then north round the hole
        Assert.Equal(-6, piece.position.z);
        Assert.InRange(piece.position.x, 1.5f, 1.9f);
        // Facing east is a y rotation of 90, and facing north is 0.
        Assert.Equal(90, piece.eulerAngles.y, 1);
        Frames(15);
        Assert.Equal(2, piece.position.x);
        Assert.InRange(piece.position.z, -5.8f, -5.5f);
        Assert.Equal(0, piece.eulerAngles.y, 1);
    }

    /// <summary>
    /// Seat 0 and seat 1 get different pieces: 2 W charges with cooldown 2, or 1 charge with
    /// cooldown 3, waited out as cooldown times 60 frames.
    /// </summary>
    [Theory, InlineData(0, "1", 2), InlineData(1, "0", 3)]
    public void ClickingAnAttackTileFiresTheBulletAndTheChargeComesBack(int hostSeat, string left, int cooldown)
    {
        StartMatch(hostSeat);
        Transform me = Piece(0), bullet = me.Find("Bullet");
        Vector3 target = me.position + Vector3.left;
        Click("W", target.x, target.z, 3);
        Assert.Equal(left, Text("MyInfos/W/Count").text);
        Assert.True(bullet.gameObject.activeSelf);
        if (hostSeat == 0) Assert.True(bullet.position.y > 1.5f && bullet.position.x < me.position.x); // 小飞机: an arc towards the target
        else Assert.InRange(bullet.position.y, 0.5f, 0.87f); // ikun: straight
        Frames(57);
        // Fifty-seven more frames and the bullet is inactive again.
        Assert.False(bullet.gameObject.activeSelf);
        if (left == "0")
        {
            Click("W", target.x, target.z, 5); // no charge left: nothing
            Assert.False(bullet.gameObject.activeSelf);
        }
        Frames(cooldown * 60);
        // The count is full again once the cool-down frames have passed.
        Assert.Equal(hostSeat == 0 ? "2" : "1", Text("MyInfos/W/Count").text);
    }

    [Fact]
    public void TheHostKilledIsBornAfterOneSecond()
    {
        StartMatch();
        // Three hit RPCs on client 0 kill the host's own piece.
        for (int i = 0; i < 3; i++) NetworkMgr.Instance.OnHitPlayer_ServerRPC(0, 0, 1);
        Frames(50);
        Assert.Equal(new[] { Color.gray, Color.gray, Color.gray }, Hearts("MyInfos"));
        Assert.False(Piece(0).GetChild(0).gameObject.activeSelf);
        // The kill sets the Pink fill to 0.25; the model is hidden at frame 50, shown 15 frames
        // later, and the hearts are red 31 frames after that.
        Assert.Equal(0.25f, Image("Compete/Pink/color").fillAmount);
        Frames(15);
        Assert.True(Piece(0).GetChild(0).gameObject.activeSelf);
        Frames(31);
        Assert.Equal(new[] { Color.red, Color.red, Color.red }, Hearts("MyInfos"));
    }

    [Fact]
    public void AShotSparesAPieceOfTheShootersTeam()
    {
        StartMatch();
        Click("W", 1, -6, 60); // its own tile
        Assert.Equal(new[] { Color.red, Color.red, Color.red }, Hearts("MyInfos"));
        // A shot at its own tile logs no hit.
        Assert.DoesNotContain("Hit player", Log);
    }

    [Fact]
    public void CommitScoresOnceForEachCollect()
    {
        StartMatch();
        Text bag = Text("MyInfos/R/Btn");
        Click("Q", 2, -6); // Collectibles-pink
        Run("key R", "up R");
        // Pressing R after collecting turns the R button text yellow.
        Assert.Equal(Color.yellow, bag.color);
        Click("Q", 2, -5); // Commit
        Run("key R", "up R");
        // R on the Commit tile scores once, giving fill 0.125 and black text; a second R changes
        // nothing.
        Assert.Equal((Color.black, 0.125f), (bag.color, Image("Compete/Pink/color").fillAmount));
        Run("key R", "up R");
        Assert.Equal((Color.black, 0.125f), (bag.color, Image("Compete/Pink/color").fillAmount));
    }

    [Fact]
    public void ScrollZoomsWithinOneToFifteenAndRightDragPans()
    {
        StartMatch();
        Camera camera = Camera.main;
        // Six scrolls of 5, with 15 frames each, reach the zoom clamp near 1, and six back reach
        // 15.
        for (int i = 0; i < 6; i++) { Run("scroll 5"); Frames(15); }
        Assert.InRange(camera.orthographicSize, 1, 1.1f);
        for (int i = 0; i < 6; i++) { Run("scroll -5"); Frames(15); }
        Assert.InRange(camera.orthographicSize, 14.9f, 15);

        Transform arm = camera.transform.parent;
        Vector3 start = arm.position;
        Run("drag 1 0");
        Frames(15);
        // Dragging along x moves the camera's parent down x only, and dragging along y moves it
        // down z.
        Assert.True(arm.position.x < start.x - 0.1f && arm.position.z == start.z);
        Run("drag 0 1");
        Frames(15);
        Assert.True(arm.position.z < start.z - 0.1f);
    }
}
