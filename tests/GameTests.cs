/*
 * Runs a fresh Level frame by frame and checks movement, jumps with coyote time, the emote, the
 * animator, the camera, deaths with their respawn, and the sign's hover box. Console output goes
 * into a StringWriter so that sounds, which the AudioSource stub prints as "Sound: name" lines,
 * can be found in the text. Then 60 frames settle the player before each test.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Play;

public class GameTests
{
    readonly Level level = new();
    readonly StringWriter console = new();

    PlayerScript Player => level.Player;
    PlayerAnimator Animator => level.Player.animator;
    Vector2 Position => level.Player.transform.position;

    public GameTests()
    {
        Console.SetOut(console);
        Frames(60); // falls from the spawn point and lands
    }

    [Fact]
    public void WalksAtWalkSpeedUntilTheWall()
    {
        Frames(15, "right");
        Assert.Equal(2f, Position.x, 3);
        // 200 frames left are far more than the walk needs, so the player must rest against the
        // wall at -5.75.
        Frames(200, "left");
        Assert.Equal(-5.75f, Position.x, 3);
    }

    [Fact]
    public void LandsWithTheSoundAndSquashThenWalksOffTheLedge()
    {
        Player.transform.position = new Vector2(6.2f, 1f);
        Frames(1);
        Until(() => !Player.Airborne);
        Assert.Equal(0.25f, Position.y, 3);
        Assert.True(Animator.PlayerBody.localScale.x > 1f);
        // Split gives one piece more than there are matches; the two land sounds are the
        // constructor's landing and this one.
        Assert.Equal(2, console.ToString().Split("Sound: Player land").Length - 1);

        Frames(2, "right");
        Assert.True(Player.Airborne);
    }

    [Fact]
    public void JumpsFromTheGroundWithTheJumpSound()
    {
        Frames(1, "jump");
        Assert.True(Player.Airborne);
        // Exact equality: in the frame of the jump, no gravity has yet been taken from JumpPower.
        Assert.Equal(Player.JumpPower, Player.velocity.y);
        Assert.Contains("Sound: Player jump", console.ToString());
        Frames(30);
        Assert.True(Position.y > 1.4f);
    }

    /// <summary>
    /// Lands the player on the ledge, then steps it off.
    /// </summary>
    void WalkOffTheLedge()
    {
        Player.transform.position = new Vector2(6.2f, 1f);
        Frames(60);
        Frames(2, "right");
    }

    [Fact]
    public void CoyoteTimeAllowsOneLateJumpOnly()
    {
        WalkOffTheLedge();
        Frames(1, "jump");
        Assert.Equal(Player.JumpPower, Player.velocity.y);
        Frames(1, "jump");
        Assert.True(Player.velocity.y < Player.JumpPower);

        WalkOffTheLedge();
        // Seven frames after stepping off, the late jump is refused and the player keeps falling.
        Frames(7);
        Frames(1, "jump");
        Assert.True(Player.velocity.y < 0f);
    }

    [Fact]
    public void TheGKeyEmotes()
    {
        Frames(1, "g");
        Assert.True(Player.hasEmoted);
        Assert.Same(Animator.PlayerFaces[3], Animator.PlayerFace.sprite);
    }

    [Fact]
    public void AnimatorSquashesStretchesAndTurnsTheFace()
    {
        Frames(1, "jump");
        Assert.Same(Animator.PlayerFaces[1], Animator.PlayerFace.sprite);
        Vector2 body = Animator.PlayerBody.localScale;
        Assert.True(body.x < 1f && body.y > 1f);
        // Outline scale times body scale is the outline's drawn thickness, which stays 0.125
        // however the body stretches; index 1 is mirrored, hence the minus.
        Assert.Equal(0.125f, Animator.PlayerOutlines[0].localScale.y * body.y, 4);
        Assert.Equal(-0.125f, Animator.PlayerOutlines[1].localScale.x * body.x, 4);

        Frames(40, "left");
        Assert.Same(Animator.PlayerFaces[2], Animator.PlayerFace.sprite);
        // Walking left shows face 2 mirrored by a scale of -2; walking right shows face 0 at +2.
        Assert.Equal(-2f, Animator.PlayerFace.transform.localScale.x);
        Frames(40, "right");
        Assert.Same(Animator.PlayerFaces[0], Animator.PlayerFace.sprite);
        Assert.Equal(2f, Animator.PlayerFace.transform.localScale.x);
    }

    [Fact]
    public void CameraFollowsThePlayerAndShakesFadingOut()
    {
        Frames(10, "left");
        // The camera keeps its own z of -10 while its x and y match the player exactly.
        Assert.Equal(new Vector3(Position.x, Position.y, -10f), level.Camera.transform.position);
        level.Camera.ApplyShake(0.75f);
        Frames(1);
        Assert.NotEqual(Position, (Vector2)level.Camera.transform.position);
        // At the default ShakeFade of 1.5 per second, a shake of 0.75 is spent after half a second
        // of frame time.
        Frames(40);
        Assert.Equal(Position, (Vector2)level.Camera.transform.position);
    }

    [Fact]
    public void FallingIntoThePitFadesAndRespawns()
    {
        Player.transform.position = new Vector2(8f, 0f);
        Until(() => Player.dying);
        Assert.Contains("Sound: Player fall", console.ToString());
        Until(() => !Player.dying);
        // Fadeout moves the player only once the cover is fully black, so alpha is 1 when dying
        // clears.
        Assert.Equal(1f, level.Fadeout.Cover.color.a);
        Assert.Equal(Level.Spawn, Position);
        // At the default FadeTime of 0.5, frames of a sixtieth of a second add 1/30 to t: thirty
        // frames reach 1, and one more covers a float sum that ends just short.
        Frames(31);
        Assert.Equal(0f, level.Fadeout.Cover.color.a);
    }

    int Effects() => Engine.Objects.Count(o => o.name == "Death Effect" && o.activeInHierarchy);

    [Fact]
    public void HazardKillsWithShakeSoundAndEffectThenRespawns()
    {
        Until(() => Player.dying, "right");
        Assert.True(Player.lockup);
        Assert.False(Animator.PlayerBody.gameObject.activeSelf);
        Assert.Contains("Sound: Player hazard", console.ToString());
        Assert.NotEqual(Position, (Vector2)level.Camera.transform.position);
        Assert.Equal(1, Effects());

        Until(() => !Player.dying);
        Assert.Equal(Level.Spawn, Position);
        Assert.True(Animator.PlayerBody.gameObject.activeSelf);
        Frames(60);
        Assert.False(Player.lockup);
        // The effect outlives the fade and 60 more frames but is gone 40 frames later, so its
        // delayed Destroy falls between.
        Assert.Equal(1, Effects());
        Frames(40);
        Assert.Equal(0, Effects());
    }

    [Fact]
    public void TriggerFiresBeginOnceHoveringWhileOverAndEndOnce()
    {
        int begun = 0, hovering = 0, ended = 0;
        level.SignTrigger.OnHoverBegin.AddListener(_ => begun++);
        level.SignTrigger.Hovering.AddListener(_ => hovering++);
        level.SignTrigger.OnHoverEnd.AddListener(_ => ended++);
        // 22 frames left bring the player over the sign; 30 more carry it past, ending the hover.
        Frames(22, "left");
        Assert.Equal((1, 0), (begun, ended));
        Assert.True(hovering > 0);
        Frames(30, "left");
        Assert.Equal((1, 1), (begun, ended));
    }

    [Fact]
    public void SignShowsItsLabelByTheSignWhileHovered()
    {
        var box = level.Messagebox.Text;
        Frames(22, "left");
        Assert.True(box.gameObject.activeSelf);
        Assert.Equal(level.SignTrigger.GetComponent<Sign>().Label, box.text);
        // Messagebox adds its Offset of (0, 1.5), so the sign passed (-3, 0.5).
        Assert.Equal(new Vector3(-3f, 2f, 0f), box.transform.position);
        Frames(30, "left");
        Assert.False(box.gameObject.activeSelf);
    }

    [Fact]
    public void OverlappingHoversKeepTheBoxUntilTheLastEnds()
    {
        var sign = level.SignTrigger.GetComponent<Sign>();
        sign.HoverStarted(level.SignTrigger);
        sign.HoverStarted(level.SignTrigger);
        sign.HoverEnded(level.SignTrigger);
        Assert.True(level.Messagebox.Text.gameObject.activeSelf);
        sign.HoverEnded(level.SignTrigger);
        Assert.False(level.Messagebox.Text.gameObject.activeSelf);
    }
}
