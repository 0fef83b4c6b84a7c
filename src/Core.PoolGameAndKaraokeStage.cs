/*
 * Runs three bar mini-games: the darts window, a pool trick-shot challenge, and the karaoke screen
 * and microphone. Pool moves through poolPhase from Bet to Aim, Rolling and Result. OpenPool shows
 * the bet window, StartPoolGame takes the bet and spawns the balls, and UpdatePool runs each frame
 * to aim, shoot and step a hand-written 2D simulation until the balls stop, then FinishPool pays
 * out. The pool code shares poolBalls, poolGroup, gameBet and the shot and pot counters. The
 * karaoke part builds the screen and projector, keeps the TextMeshPro lines up to date through
 * SetScreen and LabelText, and swaps a held microphone model in and out.
 */
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using Random = UnityEngine.Random;
using Array = System.Array;
using Object = UnityEngine.Object;

namespace SyroNor;

public partial class Core : MelonMod
{
    /// <summary>
    /// The Bet phase draws its own panel and returns early, so the score bar and the aim and result
    /// overlays only appear once a game is running.
    /// </summary>
    private void DrawDartsWindow()
    {
        var button = new GUIStyle(uiRow) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 4, 4) };
        if (dartsPhase == DartsPhase.Bet)
        {
            Rect box = Centered(620f, 330f);
            Panel(box);
            GUI.Label(new Rect(box.x, box.y + 10f, box.width, 40f), "Darts vs " + opponent, uiTitle);
            GUI.Label(new Rect(box.x + 20f, box.y + 58f, box.width - 40f, 54f),
                IsDartsTournament ? "SATURDAY TOURNAMENT: 3 darts each, winner gets 3x the bet!" : "3 darts each, the higher total wins 2x the bet. Tie = bet back.",
                new GUIStyle(uiSmall) { wordWrap = true, fontSize = 18 });
            for (int i = 0; i < Bets.Length; i++)
            {
                // Bet buttons the player can't afford are greyed out. GUI.enabled is global IMGUI
                // state, so it must be reset to true after the loop or every later control would
                // stay disabled too.
                GUI.enabled = Cash >= Bets[i];
                if (GUI.Button(new Rect(box.x + 30f + i * 190, box.y + 130f, 175f, 60f), $"Bet ${Bets[i]:N0}", button)) StartDartsGame(Bets[i]);
            }
            GUI.enabled = true;
            if (GUI.Button(new Rect(box.x + box.width / 2f - 110f, box.y + 240f, 220f, 50f), "Not now", button)) CloseUi();
            return;
        }

        var bar = new Rect(Screen.width / 2f - 360f, 10f, 720f, 76f);
        Panel(bar);
        var score = new GUIStyle(uiSmall) { fontSize = 22, fontStyle = FontStyle.Bold };
        GUI.Label(new Rect(bar.x, bar.y + 6f, bar.width, 32f), $"You: {playerDarts}   ({string.Join(", ", playerHits)})", score);
        GUI.Label(new Rect(bar.x, bar.y + 38f, bar.width, 32f), $"{opponent}: {oppDarts}   ({string.Join(", ", oppHits)})", score);

        if (dartsPhase == DartsPhase.Player)
        {
            Vector2 aim = AimPoint();
            float x = aim.x;
            // IMGUI measures y downward from the top of the screen, so AimPoint's y is flipped
            // against Screen.height before the crosshair is drawn.
            float y = Screen.height - aim.y;
            GUI.color = new Color(1f, 0.25f, 0.2f);
            GUI.DrawTexture(new Rect(x - 14f, y - 1f, 28f, 3f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x - 1f, y - 14f, 3f, 28f), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        if (dartsPhase == DartsPhase.Result)
        {
            Rect box = Centered(560f, 230f);
            Panel(box);
            // A higher player total shows the stored dartsWon, an equal total reports the bet
            // returned, and anything else names the opponent as winner.
            string result = playerDarts > oppDarts ? $"You win ${dartsWon:N0}!" : playerDarts == oppDarts ? "A tie - bet returned." : opponent + " wins.";
            GUI.Label(new Rect(box.x, box.y + 20f, box.width, 50f), result, uiTitle);
            GUI.Label(new Rect(box.x, box.y + 70f, box.width, 30f), $"{playerDarts} : {oppDarts}", uiSmall);
            GUI.enabled = Cash >= gameBet;
            if (GUI.Button(new Rect(box.x + 30f, box.y + 140f, 240f, 56f), $"Again (${gameBet:N0})", button)) StartDartsGame(gameBet);
            GUI.enabled = true;
            if (GUI.Button(new Rect(box.x + box.width - 270f, box.y + 140f, 240f, 56f), "Done", button)) CloseUi();
        }
    }

    private void OpenPool()
    {
        if (Camera.main == null || budRoot == null) return;
        poolPhase = PoolPhase.Bet;
        OpenUi("pool", Camera.main.transform.position);
    }

    private void StartPoolGame(float bet)
    {
        // If TakeBet refuses, nothing changes and the window stays in the Bet phase.
        if (!TakeBet(bet)) return;
        ClearPool();
        // The decorative rack is hidden while a game group exists, and ClearPool shows it again.
        if (poolRack != null) poolRack.gameObject.SetActive(false);
        poolGroup = Group(budRoot, "PoolGame", poolCenter, 0f);
        // The cue ball always starts at (-0.55, 0) in table-local 2D space, and number 0 marks it
        // as the cue ball.
        AddPoolBall(new Vector2(-0.55f, 0f), 0);

        // Random.Range with ints excludes the upper bound, so the balls are one from 1–7, the 8,
        // and one from 9–15.
        int[] numbers = { Random.Range(1, 8), 8, Random.Range(9, 16) };
        int placed = 0, tries = 0;
        // Rejection sampling places the balls: a spot needs at least 0.114 to every placed ball
        // and 0.15 to every pocket mouth. After 200 tries it gives up, so fewer than three object
        // balls can appear.
        while (placed < 3 && tries++ < 200)
        {
            var spot = new Vector2(Random.Range(0.05f, 0.75f), Random.Range(-0.36f, 0.36f));
            bool free = true;
            foreach (PoolBallState ball in poolBalls) if (Vector2.Distance(ball.p, spot) < 0.114f) free = false;
            foreach (Vector2 mouth in PocketMouths) if (Vector2.Distance(mouth, spot) < 0.15f) free = false;
            if (!free) continue;
            AddPoolBall(spot, numbers[placed]);
            placed++;
        }

        poolCueStick = Group(poolGroup, "GameCue", Vector3.zero, 0f);
        Cue(poolCueStick, Vector3.zero, Quaternion.identity, 0.9f);
        poolAimLine = Decor(poolGroup, "AimLine", Vector3.zero, new Vector3(0.004f, 0.002f, 0.5f), Glass(Color.white, 0.5f, 0.2f, 0.6f), PrimitiveType.Cube, 0f, 0f, 0f).transform;
        // Ball motion comes only from SimulatePool, so every collider created under the game group
        // is destroyed.
        foreach (Collider col in poolGroup.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);

        poolShots = 3;
        poolPotted = 0;
        // A negative poolPowerStart means no shot is being charged, and UpdatePool, PlaceCueStick
        // and the power meter all test for this.
        poolPowerStart = -1f;
        poolPhase = PoolPhase.Aim;
        // The camera sits 2.298 above the table centre and looks down along the table's -up, with
        // the table's forward as screen up. uiAnchor follows it.
        Vector3 camPos = budRoot.TransformPoint(poolCenter + new Vector3(0f, 2.298f, 0f));
        uiAnchor = camPos;
        GameCamera(camPos, Quaternion.LookRotation(-budRoot.up, budRoot.forward), 60f);
    }

    private void AddPoolBall(Vector2 p, int number)
    {
        GameObject ball = PoolBall(poolGroup, new Vector3(p.x, PoolFeltY, p.y), number, Random.Range(0f, 360f));
        // Positions are kept as 2D (x, z) on the felt plane and only turned into 3D transforms
        // when drawn.
        poolBalls.Add(new PoolBallState { p = p, t = ball.transform, cue = number == 0 });
    }

    private void ClearPool()
    {
        if (poolGroup != null) Object.Destroy(poolGroup.gameObject);
        poolGroup = null;
        poolBalls.Clear();
        if (poolRack != null) poolRack.gameObject.SetActive(true);
    }

    private void EndPool()
    {
        ClearPool();
        EndGameCamera();
    }

    /// <summary>
    /// Linear scan for the ball flagged as cue. Returns null when the list is empty.
    /// </summary>
    private PoolBallState CueBall
    {
        get
        {
            foreach (PoolBallState ball in poolBalls) if (ball.cue) return ball;
            return null;
        }
    }

    private void UpdatePool()
    {
        // Does nothing unless the pool window is open and a game group exists, for example after
        // ClearPool.
        if (openUi != "pool" || poolGroup == null) return;
        PoolBallState cue = CueBall;

        if (poolPhase == PoolPhase.Aim && cue != null && Camera.main != null)
        {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            // The mouse ray hits a plane at felt height, and the hit point is turned into
            // group-local space so it matches the balls' 2D coordinates.
            var felt = new Plane(poolGroup.up, poolGroup.TransformPoint(new Vector3(0f, PoolFeltY, 0f)));
            if (felt.Raycast(ray, out float dist))
            {
                Vector3 local = poolGroup.InverseTransformPoint(ray.GetPoint(dist));
                Vector2 toMouse = new Vector2(local.x, local.z) - cue.p;
                // When the cursor sits on the cue ball's centre, the tiny-length check keeps the
                // previous aim direction instead of normalising a zero vector.
                if (toMouse.sqrMagnitude > 0.0001f) poolAimDir = toMouse.normalized;
            }
            // Input.mousePosition has y upward, so this excludes the top 100 pixels where the shot
            // HUD bar is drawn.
            bool overHud = Input.mousePosition.y > Screen.height - 100f;
            if (Input.GetMouseButtonDown(0) && !overHud) poolPowerStart = Time.time;
            // PingPong makes power swing 0→1→0 every 2.5 s. Held for 1.5 s, the value is 1.2,
            // which folds back to 0.8.
            if (poolPowerStart >= 0f) poolPower = Mathf.PingPong((Time.time - poolPowerStart) * 0.8f, 1f);
            if (poolPowerStart >= 0f && Input.GetMouseButtonUp(0))
            {
                // Launch speed ranges from 0.4 to 3.6 units per second. At power 0.5 it is 0.4 +
                // 1.6 = 2.0. The shot is counted at release, even if the cue ball is later
                // scratched.
                cue.v = poolAimDir * (0.4f + 3.2f * poolPower);
                poolPowerStart = -1f;
                poolShots--;
                poolPhase = PoolPhase.Rolling;
            }
            PlaceCueStick(cue);
        }
        else if (poolPhase == PoolPhase.Rolling)
        {
            if (poolCueStick != null) poolCueStick.gameObject.SetActive(false);
            if (poolAimLine != null) poolAimLine.gameObject.SetActive(false);

            bool moving = false;
            // Six sub-steps run per frame, with frame time capped at 0.05 s. At 60 fps each step
            // is about 0.0028 s. The moving flag only reflects the last sub-step.
            float step = Mathf.Min(Time.deltaTime, 0.05f) / 6f;
            for (int i = 0; i < 6; i++) moving = SimulatePool(step);

            foreach (PoolBallState ball in poolBalls)
            {
                if (ball.potted || ball.t == null) continue;
                ball.t.localPosition = new Vector3(ball.p.x, PoolFeltY, ball.p.y);
                // The spin axis is perpendicular to the velocity within the table plane, and the
                // angle is the distance travelled divided by BallR, in degrees, so the balls
                // appear to roll.
                if (ball.v.sqrMagnitude > 1e-6f)
                    ball.t.Rotate(poolGroup.TransformDirection(new Vector3(ball.v.y, 0f, -ball.v.x).normalized),
                        ball.v.magnitude * Time.deltaTime / BallR * Mathf.Rad2Deg, Space.World);
            }

            // Nothing is decided until a whole sub-step passes with no ball moving.
            if (moving) return;

            // Scratch: the cue ball is reactivated at its start spot with zero velocity, and the
            // spent shot is not refunded.
            if (cue != null && cue.potted)
            {
                cue.potted = false;
                cue.p = new Vector2(-0.55f, 0f);
                cue.v = Vector2.zero;
                cue.t.gameObject.SetActive(true);
                cue.t.localPosition = new Vector3(cue.p.x, PoolFeltY, cue.p.y);
                BudSays("Scratch! That's not how you play pool.", 4f);
            }

            // The game ends on two potted object balls or no shots left. Otherwise it returns to
            // aiming and the cue stick and aim line reappear.
            if (poolPotted >= 2 || poolShots <= 0) FinishPool();
            else
            {
                poolPhase = PoolPhase.Aim;
                if (poolCueStick != null) poolCueStick.gameObject.SetActive(true);
                if (poolAimLine != null) poolAimLine.gameObject.SetActive(true);
            }
        }
    }

    private void PlaceCueStick(PoolBallState cue)
    {
        var ballPos = new Vector3(cue.p.x, PoolFeltY, cue.p.y);
        var aim = new Vector3(poolAimDir.x, 0f, poolAimDir.y);
        // While charging, the stick pulls back up to 0.25 further in proportion to power, on top
        // of a base gap of 0.03.
        float pullBack = 0.03f + (poolPowerStart >= 0f ? poolPower * 0.25f : 0f);
        if (poolCueStick != null)
        {
            // The stick's local up axis is pointed along the aim, raised by 0.08, and its origin
            // is set 1.323 plus pullBack behind the ball along that line.
            Vector3 tilt = (aim + Vector3.up * 0.08f).normalized;
            poolCueStick.localRotation = Quaternion.FromToRotation(Vector3.up, tilt);
            poolCueStick.localPosition = ballPos - tilt * (1.323f + pullBack);
        }
        if (poolAimLine != null)
        {
            // The aim line is centred 0.28 ahead of the ball, slightly below ball-centre height,
            // and faces along the aim direction.
            poolAimLine.localPosition = ballPos + aim * 0.28f - Vector3.up * 0.02565f;
            poolAimLine.localRotation = Quaternion.LookRotation(aim);
        }
    }

    /// <summary>
    /// One explicit Euler step of friction, pockets and cushions, then pairwise contacts. Returns
    /// true if any ball moved or a collision impulse was applied.
    /// </summary>
    private bool SimulatePool(float dt)
    {
        bool moving = false;
        foreach (PoolBallState ball in poolBalls)
        {
            if (ball.potted) continue;
            float speed = ball.v.magnitude;
            // Speeds below 0.01 snap to rest, which is how a roll eventually ends.
            if (speed < 0.01f)
            {
                ball.v = Vector2.zero;
                continue;
            }
            moving = true;
            // Linear friction takes 0.45·dt off the speed without changing direction, floored at
            // zero. For speed 2 and dt 0.0028, the new speed is about 1.9987.
            ball.v *= Mathf.Max(0f, speed - 0.45f * dt) / speed;
            ball.p += ball.v * dt;

            foreach (Vector2 mouth in PocketMouths)
            {
                // A ball whose centre comes within 0.058 of a pocket mouth is potted and hidden.
                // Only object balls raise poolPotted, and the cue ball case is handled later as a
                // scratch.
                if (Vector2.Distance(ball.p, mouth) < 0.058f)
                {
                    ball.potted = true;
                    ball.v = Vector2.zero;
                    if (ball.t != null) ball.t.gameObject.SetActive(false);
                    if (!ball.cue)
                    {
                        poolPotted++;
                        BudSays(poolPotted == 1 ? "Nice!" : "That's two!", 2f);
                    }
                    break;
                }
            }
            if (ball.potted) continue;

            // Cushions clamp the position and force the velocity back inward with 0.75
            // restitution. Using Abs keeps the sign correct even if the component was already
            // reversed.
            const float maxX = 0.9065f;
            const float maxY = 0.4315f;
            if (ball.p.x > maxX) { ball.p.x = maxX; ball.v.x = -Mathf.Abs(ball.v.x) * 0.75f; }
            if (ball.p.x < -maxX) { ball.p.x = -maxX; ball.v.x = Mathf.Abs(ball.v.x) * 0.75f; }
            if (ball.p.y > maxY) { ball.p.y = maxY; ball.v.y = -Mathf.Abs(ball.v.y) * 0.75f; }
            if (ball.p.y < -maxY) { ball.p.y = -maxY; ball.v.y = Mathf.Abs(ball.v.y) * 0.75f; }
        }

        // Unpotted pairs closer than 0.057 are pushed apart equally by the overlap. Exactly
        // coincident centres are skipped so the normal is never divided by zero.
        for (int i = 0; i < poolBalls.Count; i++)
        {
            for (int j = i + 1; j < poolBalls.Count; j++)
            {
                PoolBallState first = poolBalls[i];
                PoolBallState second = poolBalls[j];
                if (first.potted || second.potted) continue;
                Vector2 delta = second.p - first.p;
                float dist = delta.magnitude;
                if (dist >= 0.057f || dist < 1e-6f) continue;
                Vector2 normal = delta / dist;
                float overlap = 0.057f - dist;
                first.p -= normal * overlap * 0.5f;
                second.p += normal * overlap * 0.5f;
                float closing = Vector2.Dot(first.v - second.v, normal);
                // An impulse is only applied when the balls approach along the normal. With equal
                // masses, a factor of 1 would swap their normal speeds, and 0.96 loses a little.
                if (closing <= 0f) continue;
                Vector2 impulse = normal * closing * 0.96f;
                first.v -= impulse;
                second.v += impulse;
                moving = true;
            }
        }
        return moving;
    }

    /// <summary>
    /// Two or more potted balls pay 2.5 times the bet. When BudStage is 4, it also sets the
    /// bud.pool value through PSet.
    /// </summary>
    private void FinishPool()
    {
        poolPhase = PoolPhase.Result;
        if (poolPotted >= 2)
        {
            poolWon = gameBet * 2.5f;
            PayOut(poolWon);
            if (BudStage == 4) PSet("bud.pool", 1);
        }
        else poolWon = 0f;
    }

    /// <summary>
    /// Built like the darts window: a Bet panel with an early return, then a status bar, and a
    /// result panel once poolPhase is Result.
    /// </summary>
    private void DrawPoolWindow()
    {
        var button = new GUIStyle(uiRow) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 4, 4) };
        if (poolPhase == PoolPhase.Bet)
        {
            Rect box = Centered(620f, 330f);
            Panel(box);
            GUI.Label(new Rect(box.x, box.y + 10f, box.width, 40f), "Pool trick shot challenge", uiTitle);
            GUI.Label(new Rect(box.x + 20f, box.y + 58f, box.width - 40f, 54f), "3 balls, 3 shots. Pot 2 balls and win 2.5x the bet.", new GUIStyle(uiSmall) { wordWrap = true, fontSize = 18 });
            for (int i = 0; i < Bets.Length; i++)
            {
                GUI.enabled = Cash >= Bets[i];
                if (GUI.Button(new Rect(box.x + 30f + i * 190, box.y + 130f, 175f, 60f), $"Bet ${Bets[i]:N0}", button)) StartPoolGame(Bets[i]);
            }
            GUI.enabled = true;
            if (GUI.Button(new Rect(box.x + box.width / 2f - 110f, box.y + 240f, 220f, 50f), "Not now", button)) CloseUi();
            return;
        }

        var bar = new Rect(Screen.width / 2f - 330f, 10f, 660f, 80f);
        Panel(bar);
        GUI.Label(new Rect(bar.x, bar.y + 4f, bar.width, 30f), $"Shots left: {poolShots}    Potted: {poolPotted}/2    Bet: ${gameBet:N0}", new GUIStyle(uiSmall) { fontSize = 22, fontStyle = FontStyle.Bold });
        var meter = new Rect(bar.x + 40f, bar.y + 44f, bar.width - 80f, 22f);
        GUI.Box(meter, "");
        // The power meter only fills while a shot is charging, shifting from green to red as power
        // rises.
        if (poolPowerStart >= 0f)
        {
            GUI.color = Color.Lerp(new Color(0.3f, 0.9f, 0.3f), new Color(1f, 0.25f, 0.2f), poolPower);
            GUI.DrawTexture(new Rect(meter.x + 2f, meter.y + 2f, (meter.width - 4f) * poolPower, meter.height - 4f), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        if (poolPhase == PoolPhase.Result)
        {
            Rect box = Centered(560f, 230f);
            Panel(box);
            GUI.Label(new Rect(box.x, box.y + 20f, box.width, 50f), poolWon > 0f ? $"You win ${poolWon:N0}!" : "Not this time.", uiTitle);
            GUI.Label(new Rect(box.x, box.y + 70f, box.width, 30f), $"Potted {poolPotted} of 3", uiSmall);
            GUI.enabled = Cash >= gameBet;
            if (GUI.Button(new Rect(box.x + 30f, box.y + 140f, 240f, 56f), $"Again (${gameBet:N0})", button)) StartPoolGame(gameBet);
            GUI.enabled = true;
            if (GUI.Button(new Rect(box.x + box.width - 270f, box.y + 140f, 240f, 56f), "Done", button)) CloseUi();
        }
    }

    /// <summary>
    /// Builds a handheld mic from lathed profiles stacked along local y: the handle runs 0–0.12,
    /// the collar starts at 0.118, the grille sphere is at 0.162 and the cable hangs below the
    /// origin.
    /// </summary>
    private void MicModel(Transform parent)
    {
        Material body = Mat(Rgb(22, 22, 24), null, 1f, 1f, 0f, null, 0.55f);
        Material grip = Mat(Rgb(40, 40, 42), null, 1f, 1f, 0f, null, 0.15f);
        Lathe(parent, "MicHandle", Vector3.zero, new[] {
            new Vector2(0f, 0f), new Vector2(0.011f, 0f), new Vector2(0.013f, 0.02f),
            new Vector2(0.017f, 0.105f), new Vector2(0.018f, 0.12f), new Vector2(0f, 0.12f)
        }, body, 1f, 20);
        Lathe(parent, "MicGrip", new Vector3(0f, 0.035f, 0f), new[] {
            new Vector2(0.0135f, 0f), new Vector2(0.0145f, 0.004f), new Vector2(0.0145f, 0.018f), new Vector2(0.0135f, 0.022f)
        }, grip, 1f, 20);
        Lathe(parent, "MicCollar", new Vector3(0f, 0.118f, 0f), new[] {
            new Vector2(0.018f, 0f), new Vector2(0.021f, 0.004f), new Vector2(0.021f, 0.016f), new Vector2(0.019f, 0.02f)
        }, bChrome, 1f, 20);
        Decor(parent, "MicSwitch", new Vector3(0f, 0.085f, -0.0165f), new Vector3(0.008f, 0.016f, 0.004f), Mat(Rgb(60, 60, 64), null, 1f, 1f, 0f, null, 0.4f), PrimitiveType.Cube, 0f, 0f, 0f);
        Decor(parent, "MicLight", new Vector3(0f, 0.098f, -0.016f), Vector3.one * 0.0035f, Mat(Rgb(40, 255, 80), null, 1f, 1f, 2.5f, null, 0.15f), PrimitiveType.Sphere, 0f, 0f, 0f);
        Decor(parent, "MicHead", new Vector3(0f, 0.162f, 0f), new Vector3(0.052f, 0.056f, 0.052f), Mat(Color.white, "budsbar_mic_grille.png", 1f, 1f, 0f, null, 0.55f), PrimitiveType.Sphere, 0f, 0f, 0f);
        Decor(parent, "MicCable", new Vector3(0f, -0.03f, 0f), new Vector3(0.006f, 0.03f, 0.006f), body, PrimitiveType.Cylinder, 0f, 0f, 0f);
    }

    private void BuildKaraoke(Transform r)
    {
        // sx is the screen's x position in the parent's space, and the projector is placed
        // relative to it.
        float sx = 2.9f - 5.82f;
        karaokeScreen = Group(r, "KaraokeScreen", new Vector3(sx + 0.01f, 1.78f, 6.9f), -90f);
        building!.DontMerge.Add(karaokeScreen);
        Decor(karaokeScreen, "ScreenCase", new Vector3(0f, 0.7f, -0.04f), new Vector3(2.04f, 0.08f, 0.08f), bBlack, PrimitiveType.Cube, 0, 0, 0);
        Decor(karaokeScreen, "ScreenCloth", new Vector3(0f, 0f, -0.012f), new Vector3(1.9f, 1.32f, 1f), Mat(Rgb(16, 20, 52), null, 1f, 1, 0.9f, null, 0.15f), PrimitiveType.Quad, 0, 0, 0);
        Decor(karaokeScreen, "ScreenFrameTop", new Vector3(0f, 0.665f, -0.014f), new Vector3(1.92f, 0.02f, 0.006f), Mat(Rgb(240, 240, 240), null, 1f, 1, 0f, null, 0.15f), PrimitiveType.Cube, 0, 0, 0);
        Decor(karaokeScreen, "ScreenWeight", new Vector3(0f, -0.675f, -0.02f), new Vector3(1.94f, 0.03f, 0.03f), bBlack, PrimitiveType.Cube, 0, 0, 0);
        screenTitle = ScreenText(karaokeScreen, "ScreenTitle", new Vector3(0f, 0.03f, -0.02f), TitleSize, new Color(1f, 0.8f, 0.3f));

        // Text lines are stacked 0.25 apart starting at y 0.39, slightly in front of the cloth so
        // they aren't hidden by it.
        for (int i = 0; i < screenLines.Length; i++)
            screenLines[i] = ScreenText(karaokeScreen, $"ScreenLine{i}", new Vector3(0f, 0.39f - i * 0.25f, -0.02f), LineSize, Color.white);
        ShowIdleScreen();

        // The projector: a beamer on a ceiling mount.
        Transform proj = Group(r, "Projector", new Vector3(sx + 2.3f, 3.28f, 6.9f), 0f);
        Decor(proj, "ProjectorMount", new Vector3(0f, 0.16f, 0f), new Vector3(0.03f, 0.3f, 0.03f), bBlack, PrimitiveType.Cylinder, 0, 0, 0);
        Decor(proj, "ProjectorBody", Vector3.zero, new Vector3(0.3f, 0.11f, 0.26f), Mat(Rgb(230, 230, 228), null, 1f, 1, 0f, null, 0.5f), PrimitiveType.Cube, 0, 0, 0);
        Decor(proj, "ProjectorVent", new Vector3(0.08f, 0.056f, 0f), new Vector3(0.1f, 0.004f, 0.18f), bBlack, PrimitiveType.Cube, 0, 0, 0);
        lensOn = Mat(Rgb(220, 230, 255), null, 1f, 1, 3f, null, 0.9f);
        lensOff = Mat(Rgb(30, 30, 40), null, 1f, 1, 0f, null, 0.9f);
        GameObject lens = Decor(proj, "ProjectorLens", new Vector3(-0.16f, 0f, 0.05f), new Vector3(0.07f, 0.02f, 0.07f), lensOn, PrimitiveType.Cylinder, 0, 0, 90f);
        // The lens renderer is kept so its material can be switched between lensOn and lensOff.
        building.DontMerge.Add(lens.transform);
        projectorLens = lens.GetComponent<Renderer>();
    }

    private TextMeshPro ScreenText(Transform parent, string name, Vector3 pos, float size, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        TextMeshPro text = go.AddComponent<TextMeshPro>();

        TMP_FontAsset font = null;
        // Reading the default font is wrapped in try because it can throw. The fallback is the
        // first loaded TMP font asset. If there is none, the component keeps whatever font it
        // started with.
        try { font = TMP_Settings.defaultFontAsset; } catch { }
        if (font == null)
        {
            foreach (TMP_FontAsset candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                font = candidate;
                break;
            }
        }
        if (font != null) text.font = font;

        // The size is 64 times the title or line factor, scaled by the karaoke.tmp_scale tune
        // value, which defaults to 1.
        text.fontSize = 64f * size * Tune("karaoke.tmp_scale", 1f);
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.alignment = TextAlignmentOptions.Center;
        text.richText = true;
        text.rectTransform.sizeDelta = new Vector2(4f, 0.5f);
        text.color = color;
        return text;
    }

    private void LabelText(TextMeshPro tm, string text)
    {
        // The size is chosen by object name, so only the object named ScreenTitle gets TitleSize.
        // Font size, wrapping and text are written only when they differ, which avoids needless
        // text rebuilds every call.
        float size = 64f * (tm.gameObject.name == "ScreenTitle" ? TitleSize : LineSize) * Tune("karaoke.tmp_scale", 1f);
        if (Mathf.Abs(tm.fontSize - size) > 0.0001f) tm.fontSize = size;
        if (tm.enableWordWrapping) tm.enableWordWrapping = false;
        if (tm.text != text) tm.text = text;
    }

    /// <summary>
    /// Recursively breaks at the last space at or before index max. For "hello big world" with max
    /// 9, the space at index 9 gives "hello big\nworld". When no usable space is found, the rest is
    /// returned unbroken.
    /// </summary>
    private static string Wrap(string text, int max)
    {
        if (text == null || text.Length <= max) return text ?? "";
        int cut = text.LastIndexOf(' ', max);
        if (cut <= 0) return text;
        return text.Substring(0, cut) + "\n" + Wrap(text.Substring(cut + 1), max);
    }

    private void SetScreen(string title, params string[] lines)
    {
        // Screen lines with no matching entry are set to empty, so text from a previous screen
        // never lingers.
        if (screenTitle != null) LabelText(screenTitle, title ?? "");
        for (int i = 0; i < screenLines.Length; i++)
            if (screenLines[i] != null) LabelText(screenLines[i], lines != null && i < lines.Length ? lines[i] : "");
    }

    private void ShowIdleScreen()
    {
        // The size tag shrinks the second line of the title through TMP rich text, and the
        // projector lens is switched to its lit material.
        SetScreen("MELDANIX KARAOKE\n\n<size=62%>Grab the mic!</size>", Array.Empty<string>());
        if (projectorLens != null) projectorLens.sharedMaterial = lensOn;
    }

    private string MicBlocked()
    {
        // Returns a reason only when something other than the mic is in hand. Null means the mic
        // may be taken or put back.
        if (!micHeld && held != null) return "Your hands are full";
        return null;
    }

    private void ToggleMic()
    {
        // The same call puts the mic back when it's held. With other items in hand it returns
        // silently. Otherwise it hides the stand mic, builds a fresh model under budRoot, and
        // opens the song list.
        if (micHeld) { PutMicBack(); return; }
        if (held != null) return;
        micHeld = true;
        singBlend = 0f;
        if (micOnStand != null) micOnStand.gameObject.SetActive(false);
        Transform m = Group(budRoot, "HeldMic", Vector3.zero, 0f);
        MicModel(m);
        heldMic = m.gameObject;
        OpenSongList();
    }
}
