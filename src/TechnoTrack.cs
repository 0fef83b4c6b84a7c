/*
 * Synthesizes looping electronic dance tracks and short vocal phrases at 32 kHz entirely in code.
 * Each Render method lays out a fixed number of four-beat bars, schedules drum and synth voices at
 * sample offsets derived from the beat length, and returns a finished float buffer. The voices are
 * small generators that write through Add, which wraps any index past either end of the buffer, so
 * tails spill into the start of the loop. Most tracks keep drums and tonal parts in separate
 * buffers, duck the tonal buffer on every beat, sum the two and pass the sum through a
 * peak-normalized tanh limiter. Noise comes from a seeded Random per render, so output repeats
 * exactly for the same calls in the same order. Vocal phrases load 16-bit WAV resources once,
 * clean them, place them with echoes on a beat grid, then trim and normalize the result.
 */
using System;
using System.Collections.Generic;

namespace SyroNor
{
    // Procedural club music rendered into float sample buffers; vocal phrases
    // are built from bundled WAV resources.
    public static class TechnoTrack
    {
        /// <summary>
        /// Every length, offset and filter coefficient below is computed from this rate: 0.25 s is
        /// 8000 samples, and one beat at 150 BPM is 32000 * 60 / 150 = 12800 samples.
        /// </summary>
        public const int SampleRate = 32000;
        public const int Count = 8;
        public const int RaveCount = 4;
        public const int RaveTracks = 2;
        /// <summary>
        /// Only indexes 0 to 11 have their own case in RenderVoxPhraseDe, so passing this value of
        /// 100 lands in its default case.
        /// </summary>
        public const int VoxErnst = 100;
        /// <summary>
        /// True exactly for the variants that Render and Bpm hand to RenderGerman and GermanBpm,
        /// after subtracting 4.
        /// </summary>
        public static bool IsHard(int variant) { return variant >= 4; }

        /// <summary>
        /// The bar is reduced modulo 96 and bars 32 to 39 are reported quiet, the same span as the
        /// breakdown steps of RenderRaveSet, where each step is one four-beat bar. Variant 1, which
        /// renders Rave90, and variants 4 and up are never quiet. Example: variant 0, bar 130 gives
        /// q = 34, so true; bar 140 gives q = 44, so false. A negative bar gives a negative
        /// remainder and so false.
        /// </summary>
        public static bool IsQuietBar(int variant, int bar)
        {
            if (variant == 1) return false;
            if (variant >= 4) return false;
            int q = bar % 96;
            return q >= 32 && q < 40;
        }

        /// <summary>
        /// Mirrors the dispatch in Render, so the tempo returned is the one the buffer was laid out
        /// with: 4 to 7 map to GermanBpm(0 to 3), 1 gives Rave90Bpm(2) = 132, and every other value
        /// gives 150.
        /// </summary>
        public static float Bpm(int variant)
        {
            if (variant >= 4) return GermanBpm(variant - 4);
            return variant == 1 ? Rave90Bpm(2) : RaveSetBpm;
        }

        /// <summary>
        /// Variant 5 becomes RenderGerman(1) at 132 BPM, variant 1 becomes the piano version of
        /// RenderRave90, and 0, 2, 3 and negative values all render the same full RenderRaveSet.
        /// </summary>
        public static float[] Render(int variant)
        {
            if (variant >= 4) return RenderGerman(variant - 4);
            return variant == 1 ? RenderRave90(2) : RenderRaveSet();
        }

        // Continuous hard rave set: 96 steps running from intro through
        // breakdown, build, two drops and outro.
        public static float RaveSetBpm { get { return 150f; } }

        /// <summary>
        /// Builds the set in one pass over 96 steps of four beats each. Each step first works out
        /// its section flags, its transposition and its chord, then stamps drums into buf and tonal
        /// voices into pad. Afterwards only the drums get the opening low-pass sweep and only the
        /// pad gets the per-beat ducking. The two are then summed and limited.
        /// </summary>
        public static float[] RenderRaveSet()
        {
            float bpm = RaveSetBpm;
            // spb is samples per beat: 32000 * 60 / 150 = 12800, so samples = 12800 * 4 * 96 =
            // 4,915,200, about 153.6 s. Positions are computed in beats and multiplied by spb
            // before truncation, so fractional beats land on the nearest lower sample.
            double spb = SampleRate * 60.0 / bpm;
            int samples = (int)(spb * 4 * 96);
            // Drums and tonal parts stay apart until the end, because the later steps process them
            // differently: the sweep filters only buf and the pumping gain scales only pad.
            float[] buf = new float[samples];
            float[] pad = new float[samples];
            // Every Hat, Snare, Clap and Crash below draws from this one generator in call order.
            // Adding, removing or reordering any such call therefore changes the noise of every
            // later hit, while the fixed seed makes repeated renders identical.
            Random rnd = new Random(77001);
            // Bass roots share their index with the chords table below, so chordIdx picks a
            // matching root and triad.
            double[] bassF = new double[] { 55.0, 55.0, 43.65, 49.0 };
            double[][] chords = new double[][] {
                new double[] { 220.0, 261.63, 329.63 },
                new double[] { 220.0, 261.63, 329.63 },
                new double[] { 174.61, 220.0, 261.63 },
                new double[] { 196.0, 246.94, 293.66 }
            };
            // Semitone offsets for an eight-eighth hoover riff over the root: 12 is an octave, 10
            // a minor seventh, 7 a fifth, 3 a minor third.
            int[] bassSemi = new int[] { 0, 0, 12, 0, 10, 0, 7, 3 };
            // Alternate riff played two octaves above the root on the odd steps of the second
            // drop.
            int[] stab = new int[] { 0, 12, 0, 15, 0, 12, 10, 7 };
            // Sixteen sixteenth-note offsets for the acid line. They are read rotated by the step
            // number, so the line shifts one position each bar.
            int[] acid = new int[] { 0, 0, 12, 0, 0, 10, 0, 12, 0, 0, 7, 0, 12, 0, 3, 0 };
            // Read only in the snare ride through the drops, as a drum pattern rather than as note
            // lengths: 2 marks a loud snare and 3 a ghost snare.
            int[] acidLen = new int[] { 1, 0, 3, 0, 2, 0, 3, 1, 0, 1, 2, 0, 3, 1, 2, 3 };

            for (int step = 0; step < 96; step++)
            {
                // Each step is one bar. The ranges split 0 to 95 with no overlap, so exactly one
                // flag is true for any step.
                bool intro = step < 8, rising = step >= 8 && step < 24,
                     melody = step >= 24 && step < 32, breakdown = step >= 32 && step < 40,
                     build = step >= 40 && step < 48, drop = step >= 48 && step < 64,
                     drive = step >= 64 && step < 72, screech = step >= 72 && step < 76,
                     drop2 = step >= 76 && step < 92, outro = step >= 92;
                // The drive and the second drop sit two semitones higher: trans = 2^(2/12) ≈
                // 1.1225, so root 55 Hz becomes about 61.7 Hz. Every other section uses km = 0 and
                // trans = 1.
                int km = drop2 || drive ? 2 : 0;
                double trans = Math.Pow(2.0, km / 12.0);
                // The chord changes every two steps and the cycle repeats every eight: step 5
                // gives (5 / 2) % 4 = 2, so root 43.65 Hz.
                int chordIdx = (step / 2) % 4;
                double bassBase = bassF[chordIdx] * trans;
                // The chord is copied with the transposition applied, so the shared chords table
                // is left unscaled for later steps.
                double[] chord = new double[] { chords[chordIdx][0] * trans, chords[chordIdx][1] * trans, chords[chordIdx][2] * trans };
                // The last step of every group of four (3, 7, 11, ...) is a fill outside the
                // breakdown, build and screech. A fill drops the kick and clap on beat 3 to make
                // room for the roll further down.
                bool fill = step % 4 == 3 && !breakdown && !build && !screech;
                for (int beat = 0; beat < 4; beat++)
                {
                    int at = step * 4 + beat;
                    // No kick in the breakdown, half time in the screech (beats 0 and 2 only), and
                    // none on beat 3 of a fill.
                    bool kickHere = !breakdown && !(screech && beat % 2 == 1) && !(fill && beat == 3);
                    // The build replaces the rule above: steps 40 to 43 kick on beats 0 and 2, and
                    // steps 44 to 47 on every beat.
                    if (build) kickHere = step >= 44 || beat % 2 == 0;
                    if (kickHere)
                    {
                        // The drop sections use RaveKick, which is longer and more saturated.
                        // Every other section uses HardKick.
                        if (drop || drive || drop2) RaveKick(buf, (int)(at * spb)); else HardKick(buf, (int)(at * spb));
                        // From step 46 an extra kick lands on each off-beat, so the last two build
                        // steps double to eighth-note kicks before the drop.
                        if (build && !(step < 46)) RaveKick(buf, (int)((at + 0.5) * spb));
                    }
                    // Three rumble hits follow each beat at 0.25, 0.5 and 0.75 with volumes 0.4,
                    // 0.3 and 0.2. They are left out of the intro, breakdown and build, and off
                    // the odd screech beats where the kick is also missing.
                    if (!breakdown && !intro && !build && !(screech && beat % 2 == 1))
                        for (int s = 1; s < 4; s++)
                            Rumble(pad, (int)((at + s * 0.25) * spb), bassBase, 0.5f - s * 0.1f);
                    // The intro hats fade in with the step: step 0 gives 0.03 and step 7 gives
                    // 0.135. Every later section uses 0.16.
                    float hv = intro ? 0.03f + step * 0.015f : 0.16f;
                    // A decay of 14 is below 30, so Hat takes its long 0.22 s tail. The decay of
                    // 120 used just below gives 0.05 s ticks.
                    if (!breakdown) Hat(buf, (int)((at + 0.5) * spb), hv, 14f, rnd);
                    if (!breakdown && !intro)
                    {
                        Hat(buf, (int)((at + 0.25) * spb), 0.05f, 120f, rnd);
                        Hat(buf, (int)((at + 0.75) * spb), drop2 ? 0.08f : 0.06f, 120f, rnd);
                    }
                    // The second drop adds a soft tick an eighth of a beat in, thickening the hat
                    // pattern.
                    if (drop2) Hat(buf, (int)((at + 0.125) * spb), 0.03f, 150f, rnd);
                    // Claps fall on beats 1 and 3 in the main sections and are dropped on beat 3
                    // of a fill, matching the missing kick there.
                    if ((beat == 1 || beat == 3) && (rising || melody || drop || drive || drop2) && !(fill && beat == 3))
                        Clap(buf, (int)(at * spb), 0.34f, rnd);
                    if (breakdown && beat == 2) Snare(buf, (int)(at * spb), 0.3f, rnd);
                }
                // snare ride through the drops
                if (drop || drop2)
                {
                    // Walks the 16 sixteenth positions of the step through acidLen. Positions 4,
                    // 10 and 14 get loud snares, and 2, 6, 12 and 15 get ghost snares.
                    for (int s = 0; s < 16; s++)
                    {
                        int at = (int)((step * 4 + s * 0.25) * spb);
                        if (acidLen[s] == 2) Snare(buf, at, 0.28f, rnd);
                        if (acidLen[s] == 3) Snare(buf, at, 0.1f, rnd);
                    }
                }
                if (fill)
                {
                    // The fill style rotates with each block of four steps. Step 3 gives group 0,
                    // a snare roll rising from 0.25 to 0.49. Step 7 gives group 1, toms falling
                    // 180, 150, 120, 90 Hz. Step 11 gives group 2, both at once. Step 15 starts
                    // the cycle again at group 0.
                    int group = step / 4 % 3;
                    for (int r = 0; r < 4; r++)
                    {
                        // The four hits are sixteenths across beat 3, the beat left empty by the
                        // fill rules above.
                        int at = (int)((step * 4 + 3 + r * 0.25) * spb);
                        if (group == 0) Snare(buf, at, 0.25f + r * 0.08f, rnd);
                        else if (group == 1) Tom(buf, at, 180 - r * 30, 0.4f);
                        else
                        {
                            Snare(buf, at, 0.2f, rnd);
                            Tom(buf, at, 140 - r * 20, 0.25f);
                        }
                    }
                }
                // In the screech, toms sit on the off-beats after beats 1 and 3, at 1.5 and 3.5,
                // where the kicks were removed.
                if (screech)
                    for (int s = 1; s < 4; s += 2)
                        Tom(buf, (int)((step * 4 + s + 0.5) * spb), 120.0, 0.35f);
                // A crash marks every eighth step outside the intro and breakdown, including step
                // 40 where the build begins. In the second drop, steps 80 and 88 also pass the
                // next line and get two crashes.
                if (step % 8 == 0 && !breakdown && !intro) Crash(buf, (int)(step * 4 * spb), 0.32f, rnd);
                if (drop2 && step % 4 == 0) Crash(buf, (int)(step * 4 * spb), 0.28f, rnd);
                // The intro hoover swells only on steps 4 and 6, one octave above the root and
                // three beats long, at volumes 0.07 and 0.1.
                if (intro && !(step < 4) && step % 2 == 0)
                    Hoover(pad, (int)(step * 4 * spb), bassBase * 2.0, (int)(spb * 3), 0.07f + (step - 4) * 0.015f);
                // The eighth-note riff runs an octave above the root through the rising section,
                // the outro and the even steps of the second drop. It plays quieter in the outro.
                if (rising || (drop2 && step % 2 == 0) || outro)
                    for (int s = 0; s < 8; s++)
                        Hoover(pad, (int)((step * 4 + s * 0.5) * spb), bassBase * 2.0 * Math.Pow(2.0, bassSemi[s] / 12.0),
                            (int)(spb * 0.46), outro ? 0.1f : 0.17f);
                // Odd steps of the second drop swap in the stab pattern two octaves above the
                // root, so riff and stab alternate bar by bar.
                if (drop2 && step % 2 == 1)
                    for (int s = 0; s < 8; s++)
                        Hoover(pad, (int)((step * 4 + s * 0.5) * spb), bassBase * 4.0 * Math.Pow(2.0, stab[s] / 12.0),
                            (int)(spb * 0.46), 0.14f);
                if (melody)
                {
                    // Even melody steps play only the first four riff notes, covering beats 0 to
                    // 1.5. Every melody step also gets an organ chord on each off-beat.
                    if (step % 2 == 0)
                        for (int s = 0; s < 4; s++)
                            Hoover(pad, (int)((step * 4 + s * 0.5) * spb), bassBase * 2.0 * Math.Pow(2.0, bassSemi[s] / 12.0),
                                (int)(spb * 0.46), 0.16f);
                    for (int s = 0; s < 4; s++)
                        OrganStab(pad, (int)((step * 4 + s + 0.5) * spb), chord, 0.12f);
                }
                if (melody || drive || drop2)
                {
                    // The acid cutoff follows a sine over the steps: 400 + 1800 * (0.5 + 0.5
                    // sin(0.7 * step)), which stays between 400 and 2200 Hz. Step 24 gives
                    // sin(16.8) ≈ -0.887, so about 502 Hz.
                    double cutoff = 400 + 1800 * (0.5 + 0.5 * Math.Sin(step * 0.7));
                    // The accent falls on the third sixteenth of each beat, and each note lasts
                    // 0.22 beat, so the notes never overlap.
                    for (int s = 0; s < 16; s++)
                        Acid(pad, (int)((step * 4 + s * 0.25) * spb), bassBase * 2.0 * Math.Pow(2.0, acid[(s + step) % 16] / 12.0),
                            (int)(spb * 0.22), cutoff, drop2 ? 0.1f : 0.14f, s % 4 == 2);
                }
                if (breakdown)
                {
                    // Each supersaw lasts 8 beats and starts every other step, so the chords tile
                    // back to back. The cutoff opens 450 Hz per step: step 32 gives 600 Hz, 34
                    // gives 1500, 36 gives 2400 and 38 gives 3300. The 7.5-beat sub ends half a
                    // beat before the next one starts.
                    if (step % 2 == 0) SuperSaw(pad, (int)(step * 4 * spb), chord, (int)(spb * 8), 0.1f, 600 + (step - 32) * 450);
                    if (step % 2 == 0) Sub(pad, (int)(step * 4 * spb), bassBase, (int)(spb * 7.5));
                }
                if (build)
                {
                    // Hits per step grow from 4 (steps 40 to 43) to 8 (44 and 45) to 16 (46 and
                    // 47). The snare volume climbs 0.04 per step, from 0.1 to 0.38. The hoover
                    // pitch rises one semitone per step, and each hoover fills 85% of its slot.
                    int sc2 = step < 44 ? 4 : step < 46 ? 8 : 16;
                    for (int s = 0; s < sc2; s++)
                    {
                        int at = (int)((step * 4 + s * (4.0 / sc2)) * spb);
                        Snare(buf, at, 0.1f + (step - 40) * 0.04f, rnd);
                        Hoover(pad, at, bassBase * 2.0 * Math.Pow(2.0, (step - 40) / 12.0), (int)(spb * 4 / sc2 * 0.85),
                            0.08f + (step - 40) * 0.012f);
                    }
                    // A single siren starts at step 40 and lasts 32 beats, which is exactly the
                    // eight build steps.
                    if (step == 40) Siren(pad, (int)(step * 4 * spb), (int)(spb * 32), 0.07f);
                }
                if (drop || drive)
                {
                    // Five hoover hits per bar fall at 0, 0.75, 1.5, 2.25 and 3 beats, and the
                    // last one lasts 0.9 beat. Odd drive steps jump an octave higher, using 8
                    // times the root instead of 4.
                    foreach (double bt in new double[] { 0, 0.75, 1.5, 2.25, 3 })
                        Hoover(pad, (int)((step * 4 + bt) * spb), bassBase * (drive && step % 2 == 1 ? 8 : 4),
                            (int)(spb * (bt == 3 ? 0.9 : 0.5)), 0.16f);
                    if (step % 2 == 1) OrganStab(pad, (int)((step * 4 + 3.5) * spb), chord, 0.13f);
                }
                if (screech && step % 2 == 0) OrganStab(pad, (int)(step * 4 * spb), chord, 0.18f);
                // The second drop opens with a 16-beat siren from step 76.
                if (drop2 && step == 76) Siren(pad, (int)(step * 4 * spb), (int)(spb * 16), 0.08f);
            }
            // low-pass opening over the first 32 beats
            int sweepLen = (int)(spb * 32);
            // The first 32 beats of drums (intro steps 0 to 7) pass through a one-pole low-pass.
            // Its cutoff rises with the square of progress, from 300 to 15300 Hz: halfway through
            // it is 300 + 15000 * 0.25 = 4050 Hz. The coefficient a = 1 - e^(-2π fc / fs) is the
            // usual one-pole form.
            double prev = 0;
            for (int i = 0; i < sweepLen; i++)
            {
                double p = i / (double)sweepLen;
                double cutoff = 300 + 15000 * p * p;
                double a = 1 - Math.Exp(-2 * Math.PI * cutoff / SampleRate);
                prev += (buf[i] - prev) * a;
                buf[i] = (float)prev;
            }
            // Despite its name, bar is the position inside the current beat, from 0 to 1. The pad
            // gain 1 - 0.5 e^(-10x) is 0.5 at each beat start, about 0.82 a tenth of a beat later
            // and almost 1 by mid-beat, so the tonal parts pump under every kick.
            for (int i = 0; i < samples; i++)
            {
                double bar = (i % spb) / spb;
                pad[i] = (float)(pad[i] * (1.0 - 0.5 * Math.Exp(-bar * 10)));
            }
            float[] mix = new float[samples];
            for (int i = 0; i < samples; i++) mix[i] = buf[i] * 1.05f + pad[i];
            float peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(mix[i]));
            // Scales so the loudest sample maps to 1.4, drives it by 1.8 through tanh, then
            // divides by tanh(1.8) and scales by 0.92 * 0.86. The peak becomes tanh(2.52) /
            // tanh(1.8) * 0.7912 ≈ 0.825. An all-zero mix keeps gain 1 and stays zero.
            float gain = peak > 0 ? 1.4f / peak : 1;
            float norm = (float)Math.Tanh(1.8);
            for (int i = 0; i < samples; i++)
                mix[i] = 0.92f * (float)Math.Tanh(mix[i] * gain * 1.8) / norm * 0.86f;
            return mix;
        }

        private static void Tom(float[] buf, int at, double freq, float vol)
        {
            // 8000 samples is 0.25 s. The pitch starts 1.6 times freq and settles with e^(-30t),
            // so a 180 Hz tom begins near 288 Hz. The level decays with e^(-12t).
            int len = 8000;
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                ph += freq * (1 + 0.6 * Math.Exp(-t * 30)) / SampleRate;
                Add(buf, at + i, (float)(Math.Sin(2 * Math.PI * ph) * vol * Math.Exp(-t * 12)));
            }
        }

        /// <summary>
        /// Variant 0 runs at 155 BPM and any other value at 150.
        /// </summary>
        public static float HardRaveBpm(int v) { return v == 0 ? 155f : 150f; }

        /// <summary>
        /// Renders a 16-bar loop in two flavours: variant 0 layers RaveKick, hoover hits and
        /// sirens, and any other value uses HardKick, organ chords and an acid line. Bars are
        /// grouped as a 2-bar intro, 10 middle bars and a 4-bar outro that thins the drums and
        /// rolls snares. A siren and two crashes are then placed, the pad is ducked per beat and
        /// the mix goes through the same limiter shape as the rave set, driven by 1.9.
        /// </summary>
        public static float[] RenderHardRave(int variant)
        {
            float bpm = HardRaveBpm(variant);
            // At 155 BPM spb ≈ 12387.1, so samples ≈ 792,774. At 150 BPM spb is 12800 and samples
            // is 819,200.
            double spb = SampleRate * 60.0 / bpm;
            int samples = (int)(spb * 4 * 16);
            float[] buf = new float[samples];
            float[] pad = new float[samples];
            Random rnd = new Random(12000 + variant * 13);
            double[] roots = variant == 0
                ? new double[] { 55.0, 55.0, 43.65, 49.0 }
                : new double[] { 41.2, 41.2, 49.0, 36.71 };
            double[][] chords = variant == 0
                ? new double[][] {
                    new double[] { 220.0, 261.63, 329.63 }, new double[] { 220.0, 261.63, 329.63 },
                    new double[] { 174.61, 220.0, 261.63 }, new double[] { 196.0, 246.94, 293.66 } }
                : new double[][] {
                    new double[] { 164.81, 196.0, 246.94 }, new double[] { 164.81, 196.0, 246.94 },
                    new double[] { 196.0, 246.94, 293.66 }, new double[] { 146.83, 174.61, 220.0 } };
            for (int bar = 0; bar < 16; bar++)
            {
                // Root and chord change every four bars, so the 16 bars walk each table once.
                double root = roots[bar / 4];
                double[] chord = chords[bar / 4];
                // Bars 0 and 1 are intro, 2 to 11 are middle and 12 to 15 are outro. The three
                // flags never overlap.
                bool intro = bar < 2, outro = bar >= 12, mid = bar >= 2 && bar < 12;
                for (int b = 0; b < 4; b++)
                {
                    int at = bar * 4 + b;
                    // Kicks stop for the last two bars, and on beat 3 of bar 11 just before the
                    // outro.
                    bool kickOff = outro && bar >= 14;
                    if (bar == 11 && b == 3) kickOff = true;
                    if (!kickOff)
                    {
                        if (variant == 0)
                        {
                            RaveKick(buf, (int)(at * spb));
                        }
                        else HardKick(buf, (int)(at * spb));
                    }
                    if (mid)
                    {
                        for (int s = 1; s < 4; s++)
                            Rumble(pad, (int)((at + s * 0.25) * spb), root, 0.55f - s * 0.1f);
                    }
                    // Hats are silent in the intro and in the last two bars.
                    if (!intro && !(outro && bar >= 14))
                    {
                        Hat(buf, (int)((at + 0.5) * spb), 0.16f, 14f, rnd);
                        Hat(buf, (int)((at + 0.25) * spb), 0.05f, 120f, rnd);
                        Hat(buf, (int)((at + 0.75) * spb), 0.06f, 120f, rnd);
                    }
                    if (mid && (b == 1 || b == 3))
                        Clap(buf, (int)(at * spb), 0.36f, rnd);
                    // Variant 1 puts an organ chord on every off-beat of the middle section.
                    if (variant == 1 && mid) OrganStab(pad, (int)((at + 0.5) * spb), chord, 0.13f);
                }
                if (variant == 0)
                {
                    // Variant 0 plays the same five-hit hoover grid as the rave-set drops, quieter
                    // in the intro.
                    if (mid || intro)
                        foreach (double bt in new double[] { 0, 0.75, 1.5, 2.25, 3 })
                            Hoover(pad, (int)((bar * 4 + bt) * spb), root * 4, (int)(spb * (bt == 3 ? 0.9 : 0.5)), intro ? 0.08f : 0.18f);
                    // Four-beat sirens at bars 6 and 10 ramp up in both pitch and volume.
                    if (bar == 6 || bar == 10) Siren(pad, (int)(bar * 4 * spb), (int)(spb * 4), 0.08f);
                }
                else
                {
                    if (!intro)
                    {
                        int[] pat = new int[] { 0, 0, 12, 0, 0, 10, 0, 12, 0, 0, 7, 0, 12, 0, 3, 0 };
                        // The cutoff peaks in the middle of the loop: 400 + 1600 sin²(π * bar /
                        // 16) gives about 634 Hz at bar 2 and 2000 Hz at bar 8.
                        double cutoff = 400 + 1600 * Math.Pow(Math.Sin(Math.PI * bar / 16.0), 2);
                        for (int s = 0; s < 16; s++)
                            if (!(outro && bar >= 14) || s < 8)
                                Acid(pad, (int)((bar * 4 + s * 0.25) * spb), root * 2 * Math.Pow(2.0, pat[s] / 12.0),
                                    (int)(spb * 0.22), cutoff, 0.14f, s % 4 == 2);
                    }
                    // Variant 1 holds one four-beat hoover per outro bar. Bars 14 and 15 raise it
                    // by 1.5, a fifth.
                    if (outro) Hoover(pad, (int)(bar * 4 * spb), root * 4 * (bar >= 14 ? 1.5 : 1.0), (int)(spb * 4), 0.13f);
                }
                if (outro)
                {
                    // The outro roll has 8 eighths in bars 12 and 13 and 16 sixteenths in bars 14
                    // and 15. Its volume grows per bar and per hit: the last hit of bar 15 is 0.12
                    // + 0.24 + 0.15 = 0.51.
                    int n = bar < 14 ? 8 : 16;
                    for (int s = 0; s < n; s++)
                    {
                        int at = (int)((bar * 4 + s * (4.0 / n)) * spb);
                        Snare(buf, at, 0.12f + (bar - 12) * 0.08f + s * 0.01f, rnd);
                        // Variant 0 doubles each roll hit with a short hoover that climbs two
                        // semitones per outro bar.
                        if (variant == 0)
                            Hoover(pad, at, root * 4 * Math.Pow(2.0, (bar - 12) * 2 / 12.0), (int)(spb * 4 / n * 0.8),
                                0.1f + (bar - 12) * 0.02f);
                    }
                }
            }
            // One more siren starts at beat 48, the first outro beat, and runs the last 16 beats.
            // Crashes follow at beats 0 and 8.
            Siren(pad, (int)(spb * 48), (int)(spb * 16), 0.07f);
            Crash(buf, 0, 0.4f, rnd);
            Crash(buf, (int)(spb * 8), 0.3f, rnd);
            // The ducking here is deeper than in the rave set: the pad drops to 0.45 of its level
            // at each beat start.
            for (int i = 0; i < samples; i++)
            {
                double bar = (i % spb) / spb;
                pad[i] = (float)(pad[i] * (1.0 - 0.55 * Math.Exp(-bar * 10)));
            }
            float[] mix = new float[samples];
            for (int i = 0; i < samples; i++) mix[i] = buf[i] * 1.05f + pad[i];
            float peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(mix[i]));
            float gain = peak > 0 ? 1.4f / peak : 1f;
            float norm = (float)Math.Tanh(1.9);
            for (int i = 0; i < samples; i++)
                mix[i] = 0.92f * (float)Math.Tanh(mix[i] * gain * 1.9) / norm * 0.86f;
            return mix;
        }

        private static void RaveKick(float[] buf, int at)
        {
            // 0.38 s is 12160 samples. The pitch falls from 250 to 50 Hz with e^(-30t). tanh(6
            // sin) drives the body close to a square wave, and a 60-sample click marks the attack.
            int len = (int)(SampleRate * 0.38);
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double f = 50 + 200 * Math.Exp(-t * 30);
                ph += 2 * Math.PI * f / SampleRate;
                double body = Math.Tanh(Math.Sin(ph) * 6.0) * Math.Exp(-t * 6.0);
                double clk = i < 60 ? (1 - i / 60.0) * 0.6 * Math.Sin(i * 2.8) : 0;
                Add(buf, at + i, (float)(body * 0.9 + clk));
            }
        }

        /// <summary>
        /// 0 gives 142 BPM, 1 gives 138, and any other value gives 132.
        /// </summary>
        public static float Rave90Bpm(int v) { return v == 0 ? 142f : v == 1 ? 138f : 132f; }

        /// <summary>
        /// Renders a 16-bar loop with a two-bar breakdown at bars 8 and 9 and fill bars at 14 and
        /// 15. Variant 0 adds a breakbeat and organ chords, variant 1 uses HardKick and a hoover
        /// riff, and other values play a piano ostinato with a saw bass. Ducking and limiting
        /// finish the mix as in the other tracks, with drive 1.7.
        /// </summary>
        public static float[] RenderRave90(int variant)
        {
            float bpm = Rave90Bpm(variant);
            double spb = SampleRate * 60.0 / bpm;
            int samples = (int)(spb * 4 * 16);
            float[] buf = new float[samples];
            float[] pad = new float[samples];
            Random rnd = new Random(9000 + variant * 11);
            // Four-note chords, their matching roots, and a breakbeat pattern in which 1 marks an
            // extra kick, 2 a loud snare and 3 a ghost snare.
            double[][] s90 = new double[][] {
                new double[] { 220.0, 261.63, 329.63, 392.0 }, new double[] { 174.61, 220.0, 261.63, 329.63 },
                new double[] { 196.0, 246.94, 293.66, 349.23 }, new double[] { 164.81, 196.0, 246.94, 293.66 } };
            double[] s90b = new double[] { 55.0, 43.65, 49.0, 41.2 };
            int[] s90a = new int[] { 1, 0, 0, 3, 2, 0, 3, 1, 0, 1, 2, 0, 3, 1, 2, 2 };
            for (int bar = 0; bar < 16; bar++)
            {
                // The root changes every two bars and the cycle repeats every eight.
                double root = s90b[bar / 2 % 4];
                bool outro = bar >= 14;
                bool breakdown = bar >= 8 && bar < 10;
                for (int b = 0; b < 4; b++)
                {
                    int at = bar * 4 + b;
                    // Kicks drop out for the whole breakdown and on the final beat of the loop.
                    bool kickOff = breakdown || (bar == 15 && b == 3);
                    if (!kickOff)
                    {
                        if (variant == 1) HardKick(buf, (int)(at * spb));
                        else Kick(buf, (int)(at * spb));
                    }
                    if (!breakdown)
                    {
                        Hat(buf, (int)((at + 0.5) * spb), variant == 2 ? 0.2f : 0.17f, 13f, rnd);
                        Hat(buf, (int)((at + 0.25) * spb), 0.05f, 110f, rnd);
                        Hat(buf, (int)((at + 0.75) * spb), 0.06f, 110f, rnd);
                    }
                    if ((b == 1 || b == 3) && !breakdown && !outro)
                    {
                        Clap(buf, (int)(at * spb), variant == 1 ? 0.42f : 0.32f, rnd);
                    }
                    // Variant 2 plays two short saw-bass notes per beat, one octave above the root
                    // on the beat and two octaves on the off-beat. Other variants play a half-beat
                    // sub on the off-beat.
                    if (!breakdown)
                    {
                        if (variant == 2)
                        {
                            Bass(pad, (int)((at + 0.0) * spb), root * 2, (int)(spb * 0.22));
                            Bass(pad, (int)((at + 0.5) * spb), root * 4, (int)(spb * 0.22));
                        }
                        else Sub(pad, (int)((at + 0.5) * spb), root, (int)(spb * 0.45));
                    }
                }
                if (variant == 0 && !breakdown)
                {
                    // The variant 0 breakbeat reads s90a per sixteenth. Value 1 adds a kick except
                    // at position 0, where the beat kick already falls, so extra kicks land at
                    // positions 7 and 13. Odd sixteenths also get a light hat.
                    for (int s = 0; s < 16; s++)
                    {
                        int at = (int)((bar * 4 + s * 0.25) * spb);
                        if (s90a[s] == 2) Snare(buf, at, 0.6f, rnd);
                        if (s90a[s] == 3) Snare(buf, at, 0.2f, rnd);
                        if (s90a[s] == 1 && s != 0) Kick(buf, at);
                        if (s % 2 == 1) Hat(buf, at, 0.07f, 80f, rnd);
                    }
                }
                // fills
                if (outro)
                {
                    // Bar 14 rolls eighths and bar 15 sixteenths. Bar 15 ends at 0.15 + 0.15 + 15
                    // * 0.012 = 0.48.
                    int n = bar == 14 ? 8 : 16;
                    for (int s = 0; s < n; s++)
                        Snare(buf, (int)((bar * 4 + s * (4.0 / n)) * spb), 0.15f + (bar - 14) * 0.15f + s * 0.012f, rnd);
                    if (bar == 14) Siren(pad, (int)(bar * 4 * spb), (int)(spb * 8), 0.09f);
                }
                if (bar == 0) Crash(buf, 0, 0.35f, rnd);
                // A crash marks bar 10, where the drums return after the breakdown.
                if (bar == 10) Crash(buf, (int)(bar * 4 * spb), 0.3f, rnd);
                switch (variant)
                {
                    case 0: // organ chord hits
                        // Organ chords hit at 0, 0.75, 1.5, 2.5 and 3 beats. In the breakdown only
                        // the downbeat plays, at a lower volume.
                        foreach (double bt in new double[] { 0, 0.75, 1.5, 2.5, 3 })
                            if (!breakdown || bt <= 0) OrganStab(pad, (int)((bar * 4 + bt) * spb), s90[bar / 2 % 4], breakdown ? 0.12f : 0.16f);
                        // A two-beat hoover starts at beat 2 of bars 3, 7 and 11.
                        if (bar % 4 == 3 && !outro) Hoover(pad, (int)((bar * 4 + 2) * spb), root * 4, (int)(spb * 2), 0.12f);
                        break;
                    case 1: // hoover riff + organ stabs
                        int[] pr = new int[] { 0, 0, 12, 0, 10, 0, 7, 3 };
                        // The hoover riff plays in every bar except 15, quieter during the
                        // breakdown.
                        if (!outro || bar == 14)
                            for (int s = 0; s < 8; s++)
                                Hoover(pad, (int)((bar * 4 + s * 0.5) * spb),
                                    root * 2 * Math.Pow(2, pr[s] / 12.0), (int)(spb * 0.46), breakdown ? 0.1f : 0.17f);
                        if (bar % 2 == 1 && !breakdown) OrganStab(pad, (int)((bar * 4 + 3.5) * spb), s90[bar / 2 % 4], 0.12f);
                        break;
                    default: // piano ostinato + organ stabs
                        // Six piano hits per bar. The even-bar organ stab at 3.75 uses the next
                        // chord index, so it anticipates the coming change.
                        foreach (double bt in new double[] { 0, 0.75, 1.5, 2, 2.75, 3.5 })
                            Piano(pad, (int)((bar * 4 + bt) * spb), s90[bar / 2 % 4], breakdown ? 0.2f : 0.17f);
                        if (bar % 2 == 0 && !breakdown)
                            OrganStab(pad, (int)((bar * 4 + 3.75) * spb), s90[(bar / 2 + 1) % 4], 0.08f);
                        break;
                }
            }
            for (int i = 0; i < samples; i++)
            {
                double bar = (i % spb) / spb;
                pad[i] = (float)(pad[i] * (1.0 - 0.45 * Math.Exp(-bar * 10)));
            }
            float[] mix = new float[samples];
            for (int i = 0; i < samples; i++) mix[i] = buf[i] * 1.05f + pad[i];
            float peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(mix[i]));
            float gain = peak > 0 ? 1.35f / peak : 1f;
            float norm = (float)Math.Tanh(1.7);
            for (int i = 0; i < samples; i++)
                mix[i] = 0.92f * (float)Math.Tanh(mix[i] * gain * 1.7) / norm * 0.86f;
            return mix;
        }

        private static void OrganStab(float[] buf, int at, double[] chord, float vol)
        {
            // 0.32 s is 10240 samples. Each note runs two oscillators, the second at 2.003 times
            // (a slightly sharp octave), and the phase array holds one slot per oscillator.
            int len = (int)(SampleRate * 0.32);
            double[] ph = new double[chord.Length * 2];
            double prev = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double s = 0;
                for (int n = 0; n < chord.Length; n++)
                    for (int k = 0; k < 2; k++)
                    {
                        int ix = n * 2 + k;
                        ph[ix] += chord[n] * (k == 0 ? 1.0 : 2.003) / SampleRate;
                        ph[ix] -= Math.Floor(ph[ix]);
                        // The waveform is a ±0.6 square plus half a saw. The sum is later divided
                        // by the oscillator count so chord size does not change the level.
                        s += (ph[ix] < 0.5 ? 0.6 : -0.6) + (ph[ix] * 2 - 1) * 0.5;
                    }
                // The low-pass cutoff falls from 5800 Hz toward 600 Hz with e^(-14t). A 30-sample
                // attack and tanh drive of 2.2 shape the result.
                double fc = 600 + 5200 * Math.Exp(-t * 14);
                double a = 1 - Math.Exp(-2 * Math.PI * fc / SampleRate);
                prev += (s / (chord.Length * 2) - prev) * a;
                double env = Math.Min(1, i / 30.0) * Math.Exp(-t * 7);
                Add(buf, at + i, (float)(Math.Tanh(prev * 2.2) * vol * env));
            }
        }

        // double-differentiated noise with a long tail
        private static void Crash(float[] buf, int at, float vol, Random rnd)
        {
            // 51200 samples is 1.6 s, and e^(-2.2t) leaves about 3% at the end. Each hp line is a
            // first difference of the line above it, so chaining two tilts the noise toward the
            // highs.
            int len = 51200;
            double prev = 0, prev2 = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double raw = rnd.NextDouble() * 2 - 1;
                double hp = raw - prev; prev = raw;
                double hp2 = hp - prev2; prev2 = hp;
                Add(buf, at + i, (float)(hp2 * vol * 0.5 * Math.Exp(-t * 2.2)));
            }
        }

        /// <summary>
        /// 0 gives 145 BPM, 1 gives 168, 2 gives 140, and any other value gives 150.
        /// </summary>
        private static float RaveBpm(int v) { return v == 0 ? 145f : v == 1 ? 168f : v == 2 ? 140f : 150f; }

        /// <summary>
        /// Renders a 16-bar loop with fill bars at 7 and 15. Each variant picks its own chords and
        /// roots and its own lead: a hoover hook, a supersaw melody with a horn, a Reese bass with
        /// half-time kicks, or an acid line. Shared layers are kicks, hats, offbeat bass, supersaw
        /// pads and piano hits. The mix skips the drum boost of the other tracks and limits toward
        /// 1.2 with drive 1.5.
        /// </summary>
        private static float[] RenderOldskool(int variant)
        {
            float bpm = RaveBpm(variant);
            double spb = SampleRate * 60.0 / bpm;
            int samples = (int)(spb * 4 * 16);
            float[] buf = new float[samples];
            float[] pad = new float[samples];
            Random rnd = new Random(3300 + variant * 17);
            double[][] chords;
            double[] roots;
            switch (variant)
            {
                case 1:
                    chords = new double[][] {
                        new double[] { 261.63, 329.63, 392.0 }, new double[] { 196.0, 246.94, 293.66 },
                        new double[] { 220.0, 261.63, 329.63 }, new double[] { 174.61, 220.0, 261.63 } };
                    roots = new double[] { 65.41, 49.0, 55.0, 43.65 };
                    break;
                case 2:
                    chords = new double[][] {
                        new double[] { 293.66, 349.23, 440.0 }, new double[] { 233.08, 293.66, 349.23 },
                        new double[] { 261.63, 329.63, 392.0 }, new double[] { 220.0, 261.63, 329.63 } };
                    // Variant 2 keeps its roots very low, from 27.5 to 36.71 Hz. They are played
                    // an octave up through Reese further down.
                    roots = new double[] { 36.71, 29.14, 32.7, 27.5 };
                    break;
                case 3:
                    chords = new double[][] {
                        new double[] { 329.63, 392.0, 493.88 }, new double[] { 261.63, 329.63, 392.0 },
                        new double[] { 293.66, 369.99, 440.0 }, new double[] { 246.94, 293.66, 369.99 } };
                    roots = new double[] { 41.2, 32.7, 36.71, 30.87 };
                    break;
                default:
                    chords = new double[][] {
                        new double[] { 220.0, 261.63, 329.63 }, new double[] { 174.61, 220.0, 261.63 },
                        new double[] { 261.63, 329.63, 392.0 }, new double[] { 196.0, 246.94, 293.66 } };
                    roots = new double[] { 55.0, 43.65, 65.41, 49.0 };
                    break;
            }
            // drums uses 1 for an extra kick (variant 2 only), 2 for a snare and 3 for a ghost
            // snare. In hook, -1 is a rest. lead holds scale degrees that major turns into
            // semitones.
            int[] drums = new int[] { 1, 0, 3, 0, 2, 0, 3, 1, 0, 1, 2, 0, 3, 1, 2, 3 };
            int[] hook = new int[] { 0, -1, 0, 3, -1, 7, 5, 3 };
            int[] lead = new int[] { 12, 11, 12, 16, 14, 12, 11, 7, 9, 11, 12, 14, 12, 11, 9, 7 };
            int[] major = new int[] { 0, 2, 4, 5, 7, 9, 11 };
            for (int bar = 0; bar < 16; bar++)
            {
                // The chord changes every two bars and the cycle repeats every eight.
                int c = bar / 2 % 4;
                double root = roots[c];
                // Bars 7 and 15 are fills: kicks and bass stop on beats 2 and 3, the drum pattern
                // stops halfway, and a snare roll plays.
                bool fill = bar == 7 || bar == 15;
                for (int beat = 0; beat < 4; beat++)
                {
                    int at = bar * 4 + beat;
                    bool cut = fill && beat >= 2;
                    if (!cut && variant != 2) Kick(buf, (int)(at * spb));
                    // Variant 2 is half time, with beat kicks only on beats 0 and 2.
                    if (variant == 2 && !cut && (beat == 0 || beat == 2)) Kick(buf, (int)(at * spb));
                    Hat(buf, (int)((at + 0.5) * spb), 0.16f, 15f, rnd);
                    if (bar >= 2)
                    {
                        Hat(buf, (int)((at + 0.25) * spb), 0.05f, 95f, rnd);
                        Hat(buf, (int)((at + 0.75) * spb), 0.05f, 95f, rnd);
                    }
                    // Offbeat bass for every variant but 2, where the Reese takes its place.
                    // Variant 1 plays it an octave higher.
                    if (!cut && variant != 2) Bass(pad, (int)((at + 0.5) * spb), root * (variant == 1 ? 2.0 : 1.0), (int)(spb * 0.42));
                }
                if (variant == 0 || variant == 2)
                {
                    for (int s = 0; s < 16; s++)
                    {
                        // In a fill the sixteenth pattern stops at the bar's halfway point,
                        // leaving the second half to the roll.
                        if (fill && s >= 8) break;
                        int at = (int)((bar * 4 + s * 0.25) * spb);
                        if (drums[s] == 1 && variant == 2) Kick(buf, at);
                        if (drums[s] == 2) Snare(buf, at, variant == 2 ? 0.55f : 0.32f, rnd);
                        // Ghost snares join from bar 4.
                        if (drums[s] == 3 && bar >= 4) Snare(buf, at, 0.12f, rnd);
                    }
                }
                if (variant == 1 && !fill)
                    for (int s = 1; s < 4; s += 2) Clap(buf, (int)((bar * 4 + s) * spb), 0.3f, rnd);
                // A 16-hit roll over the fill bar rises from 0.08 to 0.455.
                if (fill)
                    for (int s = 0; s < 16; s++) Snare(buf, (int)((bar * 4 + s * 0.25) * spb), 0.08f + s * 0.025f, rnd);
                // Eight-beat supersaw pads start every other bar from bar 4 and tile back to back.
                // Variant 2 has none, and variant 1 is louder and brighter.
                if (bar % 2 == 0 && bar >= 4 && variant != 2)
                    SuperSaw(pad, (int)(bar * 4 * spb), chords[c], (int)(spb * 8), variant == 1 ? 0.12f : 0.09f, variant == 1 ? 5200 : 3600);
                // Piano hits fall at sixteenths 0, 3, 6, 10 and 12. They play from bar 8, or from
                // the start for variant 1.
                if (bar >= 8 || variant == 1)
                    foreach (int p in new int[] { 0, 3, 6, 10, 12 })
                        Piano(pad, (int)((bar * 4 + p * 0.25) * spb), chords[c], variant == 1 ? 0.17f : 0.15f);
                switch (variant)
                {
                    case 0:
                        // Rests marked -1 are skipped. In a fill only the first four eighths play,
                        // ending with the cut on beat 2.
                        if (bar >= 2)
                            for (int s = 0; s < 8; s++)
                                if (hook[s] >= 0 && (!fill || s < 4))
                                    Hoover(pad, (int)((bar * 4 + s * 0.5) * spb), root * 4 * Math.Pow(2.0, hook[s] / 12.0), (int)(spb * 0.45), 0.16f);
                        break;
                    case 1:
                        if (bar >= 4)
                            for (int s = 0; s < 8; s++)
                            {
                                // Even bars read the first half of lead and odd bars the second.
                                // Degree d maps to major[d % 7] + 12 * (d / 7) semitones above
                                // 261.63 Hz. Example: degree 12 gives 9 + 12 = 21 semitones, 880
                                // Hz. Degree 16 gives 4 + 24 = 28 semitones, about 1318.5 Hz.
                                int deg = lead[bar % 2 * 8 + s];
                                double f = 261.63 * Math.Pow(2.0, (major[deg % 7] + 12 * (deg / 7)) / 12.0);
                                SuperSaw(pad, (int)((bar * 4 + s * 0.5) * spb), new double[] { f, f * 2 }, (int)(spb * 0.45), 0.07f, 6500);
                            }
                        // A 466.16 Hz horn enters on beat 3 of every fourth bar (3, 7, 11, 15).
                        if (bar % 4 == 3) Horn(pad, (int)((bar * 4 + 3) * spb), 466.16, 0.12f);
                        break;
                    case 2:
                        // An eight-beat Reese runs every other bar. From bar 4 a short hoover
                        // three octaves above the root answers at beat 2.5 of odd bars.
                        if (bar % 2 == 0) Reese(pad, (int)(bar * 4 * spb), root * 2, (int)(spb * 8));
                        if (bar >= 4 && bar % 2 == 1) Hoover(pad, (int)((bar * 4 + 2.5) * spb), root * 8, (int)(spb * 1.2), 0.15f);
                        break;
                    case 3:
                        if (bar >= 2)
                        {
                            int[] pat = new int[] { 0, 12, 0, 0, 10, 0, 12, 3, 0, 0, 15, 0, 7, 12, 0, 10 };
                            // Acid cutoff rises and falls across the loop: 300 + 1700 sin²(π * bar
                            // / 16), which peaks at 2000 Hz at bar 8.
                            double cutoff = 300 + 1700 * Math.Pow(Math.Sin(Math.PI * bar / 16.0), 2);
                            for (int s = 0; s < 16; s++)
                                if (!fill || s < 8)
                                    Acid(pad, (int)((bar * 4 + s * 0.25) * spb), root * 2 * Math.Pow(2.0, pat[s] / 12.0),
                                        (int)(spb * 0.22), cutoff, 0.18f, s % 4 == 2);
                        }
                        break;
                }
                // Four-beat sirens rise through each fill, except in variant 1.
                if (fill && variant != 1) Siren(pad, (int)(bar * 4 * spb), (int)(spb * 4), 0.1f);
            }
            // Ducking is deepest of the tracks so far: 0.4 of the level at each beat start,
            // recovering with e^(-9x).
            for (int i = 0; i < samples; i++)
            {
                double x = (i % spb) / spb;
                pad[i] = (float)(pad[i] * (1.0 - 0.6 * Math.Exp(-x * 9)));
            }
            float[] mix = new float[samples];
            for (int i = 0; i < samples; i++) mix[i] = buf[i] + pad[i];
            float peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(mix[i]));
            float gain = peak > 0 ? 1.2f / peak : 1f;
            float norm = (float)Math.Tanh(1.5);
            for (int i = 0; i < samples; i++)
                mix[i] = 0.92f * (float)Math.Tanh(mix[i] * gain * 1.5) / norm * 0.85f;
            return mix;
        }

        // Cached vocal samples, decoded from club_vox_*.wav resources.
        static readonly Dictionary<string, float[]> voxCache = new Dictionary<string, float[]>();

        // Parse 16-bit PCM WAV from Stream into normalized floats.
        static float[] LoadVox(string name)
        {
            float[] cached;
            // Failed loads are cached as null as well, so a missing or unreadable resource is
            // opened only once per name.
            if (voxCache.TryGetValue(name, out cached)) return cached;
            float[] r = null;
            try
            {
                // The resource name is "club_vox_" + name + ".wav". A null stream leaves r null,
                // which is then cached.
                using (System.IO.Stream s = ModAssets.Open("club_vox_" + name + ".wav"))
                {
                    if (s != null)
                    {
                        // The buffer is sized from the stream length, and Read runs in a loop
                        // because one call may return fewer bytes than asked. If the stream ends
                        // early, the remaining bytes stay zero.
                        byte[] w = new byte[s.Length];
                        int got = 0;
                        while (got < w.Length)
                        {
                            int n = s.Read(w, got, w.Length - got);
                            if (n <= 0) break;
                            got += n;
                        }
                        int p = 12; // skip RIFF header
                        // Each chunk is a 4-byte tag and a 4-byte length followed by the data. Odd
                        // lengths carry one pad byte, so the next chunk starts at p + 8 + len +
                        // (len & 1). The fmt chunk is passed over like any other.
                        while (p + 8 <= w.Length)
                        {
                            string tag = System.Text.Encoding.ASCII.GetString(w, p, 4);
                            int len = BitConverter.ToInt32(w, p + 4);
                            if (tag == "data")
                            {
                                // The declared data length is clipped to the bytes actually read
                                // and halved. Each 16-bit value becomes one sample divided by
                                // 32768, so the range is [-1, 1): 16384 becomes 0.5.
                                int n = Math.Min(len, w.Length - p - 8) / 2;
                                float[] d = new float[n];
                                for (int i = 0; i < n; i++)
                                    d[i] = BitConverter.ToInt16(w, p + 8 + i * 2) / 32768f;
                                r = CleanVox(d);
                                break;
                            }
                            p += 8 + len + (len & 1);
                        }
                    }
                }
            }
            catch { r = null; }
            // Stores the decoded and cleaned samples, or null after a missing data chunk or any
            // exception.
            voxCache[name] = r;
            return r;
        }

        // Clean speech for a club mix: trim leading/trailing silence, subtract
        // low-frequency rumble, normalize, saturate, soft 300-sample fades.
        static float[] CleanVox(float[] raw)
        {
            // Any sample below 0.02 counts as silence. If every sample is quiet, a stops where it
            // meets b.
            int a = 0, b = raw.Length - 1;
            while (a < b && Math.Abs(raw[a]) < 0.02f) a++;
            while (b > a && Math.Abs(raw[b]) < 0.02f) b--;
            // Keeps 160 samples (5 ms) of lead-in and 800 (25 ms) of tail around the trimmed
            // region. Empty input gives b = -1 and a result of length zero.
            a = Math.Max(0, a - 160);
            b = Math.Min(raw.Length - 1, b + 800);
            float[] d = new float[b - a + 1];
            double rumble = 0, peak = 0;
            for (int i = 0; i < d.Length; i++)
            {
                // one-pole low-pass tracks the rumble, which is subtracted
                double x = raw[a + i];
                // A coefficient of 0.035 places the low-pass near 181 Hz, so the difference keeps
                // content above roughly that frequency.
                rumble += (x - rumble) * 0.035;
                d[i] = (float)(x - rumble);
                peak = Math.Max(peak, Math.Abs(d[i]));
            }
            // Normalizes the peak to 1, drives it by 1.8 through tanh and divides by tanh(1.8), so
            // the loudest sample comes out at 1 and quieter ones are lifted.
            double gain = peak > 0 ? 1.0 / peak : 1;
            double norm = Math.Tanh(1.8);
            for (int i = 0; i < d.Length; i++)
                d[i] = (float)(Math.Tanh(d[i] * gain * 1.8) / norm);
            // Both 300-sample fades (about 9.4 ms) run in the same loop. On clips shorter than 600
            // samples the two ramps overlap and some samples are scaled twice.
            for (int i = 0; i < 300 && i < d.Length; i++)
            {
                d[i] *= i / 300f;
                d[d.Length - 1 - i] *= i / 300f;
            }
            return d;
        }

        // Stamp a vocal sample onto the mix with two echo repeats
        // spaced three quarters of a beat apart.
        static void Vox(float[] buf, string name, int at, float vol, double spb)
        {
            float[] s = LoadVox(name);
            // A name that failed to load adds nothing.
            if (s == null) return;
            // Two echoes follow the dry hit at 0.75 and 1.5 beats, at gains 0.55, 0.2 and 0.08
            // times vol. At 150 BPM e1 is 9600 samples. All writes go through Add, so echoes past
            // the end wrap to the start.
            int e1 = (int)(spb * 0.75);
            for (int i = 0; i < s.Length; i++)
            {
                Add(buf, at + i, s[i] * vol * 0.55f);
                Add(buf, at + e1 + i, s[i] * vol * 0.2f);
                Add(buf, at + e1 * 2 + i, s[i] * vol * 0.08f);
            }
        }

        // German phrase labels, by index.
        public static readonly string[] VoxPhraseNamesDe = new string[]{
            "Haende hoch","Lauter","Kon-Kon-Kontrollverlust","Alle zusammen",
            "Wasser trinken, Leute","Bis zum Morgengrauen","Willkommen im Bunker","Keine Pause",
            "Ich folge dem Puls","Tiefer. Und tiefer","Bleib in Bewegung","Mein Herz schlaegt im Takt"
        };

        // English phrase labels, by index.
        public static readonly string[] VoxPhraseNames = new string[]{
            "Eat Sleep Rave Never again","Sobriety is the new drugs",
            "Love Love Love and peace","Meldanix Point make some noise",
            "Peace Love Unity Respect","Drink water Love each other",
            "R-R-Rave","Ne-ne-never again"
        };

        /// <summary>
        /// Places one German phrase, or stutter chops and then the full phrase, on a 16-beat grid.
        /// The buffer is then cut after its last audible sample and normalized. Indexes 0 to 11
        /// line up with VoxPhraseNamesDe, and anything else plays de_ernst.
        /// </summary>
        public static float[] RenderVoxPhraseDe(int idx, float bpm)
        {
            double spb = SampleRate * 60.0 / bpm;
            // Room for 16 beats plus 6 s: at 150 BPM that is 204,800 + 192,000 = 396,800 samples.
            float[] b = new float[(int)(spb * 16) + SampleRate * 6];
            switch (idx)
            {
                case 0: Vox(b, "de_haende", 0, 1.0f, spb); break;
                case 1: // Lauter (stutter ramp)
                    // Three 0.12 s chops at beats 0, 0.5 and 1, then the full word at 1.5 beats.
                    for (int i = 0; i < 3; i++) VoxChop(b, "de_lauter", (int)((i * 0.5) * spb), 0.12, 0.7f);
                    Vox(b, "de_lauter", (int)(1.5 * spb), 1.0f, spb);
                    break;
                case 2: // Kon-Kon-Kontrollverlust (3-hit pre)
                    // Two 0.11 s chops at beats 0 and 0.25, then the full phrase at 0.5 beat.
                    for (int i = 0; i < 2; i++) VoxChop(b, "de_kontrolle", (int)((i * 0.25) * spb), 0.11, 0.8f);
                    Vox(b, "de_kontrolle", (int)(0.5 * spb), 1.0f, spb);
                    break;
                case 3: Vox(b, "de_zusammen", 0, 1.0f, spb); break;
                case 4: Vox(b, "de_wasser", 0, 1.0f, spb); break;
                case 5: Vox(b, "de_morgen", 0, 1.0f, spb); break;
                case 6: Vox(b, "de_bunker", 0, 1.0f, spb); break;
                case 7: Vox(b, "de_pause", 0, 1.0f, spb); break;
                case 8: Vox(b, "de_puls", 0, 0.9f, spb); break;
                case 9: Vox(b, "de_tiefer", 0, 0.9f, spb); break;
                case 10: Vox(b, "de_bewegung", 0, 0.9f, spb); break;
                case 11: Vox(b, "de_takt", 0, 0.9f, spb); break;
                default: Vox(b, "de_ernst", 0, 1.0f, spb); break;
            }
            // Scans back to the last sample at or above 0.0005. A silent buffer, for example when
            // the resource failed to load, keeps a single zero sample.
            int last = b.Length - 1;
            while (last > 0 && Math.Abs(b[last]) < 0.0005f) last--;
            float[] o = new float[Math.Max(1, last + 1)];
            Array.Copy(b, o, o.Length);
            float pk = 0;
            foreach (float v in o) pk = Math.Max(pk, Math.Abs(v));
            // Rescales so the loudest sample sits at 0.9. A silent result is left at zero.
            if (pk > 0) for (int i = 0; i < o.Length; i++) o[i] = o[i] / pk * 0.9f;
            return o;
        }
        /// <summary>
        /// The English counterpart of RenderVoxPhraseDe, with the same buffer size, trimming and
        /// 0.9 peak normalization. Indexes 0 to 6 line up with VoxPhraseNames, and 7 or any other
        /// value plays the "never" stutter.
        /// </summary>
        public static float[] RenderVoxPhrase(int idx, float bpm)
        {
            double spb = SampleRate * 60.0 / bpm;
            float[] b = new float[(int)(spb * 16) + SampleRate * 6];
            switch (idx)
            {
                case 0:
                    // Four words placed two beats apart, so the phrase spans eight beats plus the
                    // echoes of the last word.
                    Vox(b, "eat", 0, 0.85f, spb);
                    Vox(b, "sleep", (int)(2 * spb), 0.85f, spb);
                    Vox(b, "rave", (int)(4 * spb), 0.95f, spb);
                    Vox(b, "never", (int)(6 * spb), 0.9f, spb);
                    break;
                case 1: Vox(b, "sobriety", 0, 0.95f, spb); break;
                case 2:
                    Vox(b, "love", 0, 0.85f, spb);
                    Vox(b, "love", (int)(2 * spb), 0.85f, spb);
                    Vox(b, "lovepeace", (int)(4 * spb), 0.95f, spb);
                    break;
                case 3: Vox(b, "makenoise", 0, 0.95f, spb); break;
                case 4: Vox(b, "plur", 0, 0.95f, spb); break;
                case 5: Vox(b, "water", 0, 0.95f, spb); break;
                case 6: // R-R-Rave (stutter hook)
                    // Three 0.09 s chops at beats 0, 0.25 and 0.5, then the full word on beat 1.
                    for (int i = 0; i < 3; i++) VoxChop(b, "rave", (int)((i * 0.25) * spb), 0.09, 0.8f);
                    Vox(b, "rave", (int)(1 * spb), 1.0f, spb);
                    break;
                default: // Ne-ne-never again
                    // Two 0.14 s chops at beats 0 and 0.5, then the full word on beat 1.
                    for (int i = 0; i < 2; i++) VoxChop(b, "never", (int)((i * 0.5) * spb), 0.14, 0.8f);
                    Vox(b, "never", (int)(1 * spb), 1.0f, spb);
                    break;
            }
            int last = b.Length - 1;
            while (last > 0 && Math.Abs(b[last]) < 0.0005f) last--;
            float[] o = new float[Math.Max(1, last + 1)];
            Array.Copy(b, o, o.Length);
            float pk = 0;
            foreach (float v in o) pk = Math.Max(pk, Math.Abs(v));
            if (pk > 0) for (int i = 0; i < o.Length; i++) o[i] = o[i] / pk * 0.9f;
            return o;
        }

        // vocal stutter fragment: the first `seconds` of the sample, faded out
        static void VoxChop(float[] buf, string name, int at, double seconds, float vol)
        {
            float[] s = LoadVox(name);
            if (s == null) return;
            // The chop length is clipped to the sample: 0.09 s gives 2880 samples unless the clip
            // is shorter.
            int n = Math.Min(s.Length, (int)(seconds * SampleRate));
            for (int i = 0; i < n; i++)
            {
                // Only the last 200 samples fade: at n = 2880 the ramp starts at i = 2680. The
                // 0.55 scale matches the dry hit of Vox, but no echoes are added.
                float fade = Math.Min(1f, (n - i) / 200f);
                Add(buf, at + i, s[i] * vol * 0.55f * fade);
            }
        }

        /// <summary>
        /// Renders a 16-bar loop at 126 BPM into a single buffer, with no separate pad and so no
        /// ducking. It layers kick, rumble, sub and clank, adds drones from bar 4, and fades in a
        /// filtered noise build over the last two bars. The buffer is limited in place.
        /// </summary>
        static float[] RenderDark()
        {
            float bpm = 126f;
            int bars = 16;
            double spb = SampleRate * 60.0 / bpm;
            int samples = (int)(spb * 4 * bars);
            float[] buf = new float[samples];
            Random rnd = new Random(666);
            double[] chordRoot = new double[] { 43.65, 43.65, 34.65, 38.89 };
            for (int bar = 0; bar < bars; bar++)
            {
                double root = chordRoot[bar / 4];
                for (int b = 0; b < 4; b++)
                {
                    int at = bar * 4 + b;
                    // Only beats 2 and 3 of the final bar count as outro. There the kick, rumble
                    // and sub stop.
                    bool outro = bar == bars - 1 && b >= 2;
                    if (!outro)
                    {
                        Kick(buf, (int)(at * spb));
                    }
                    for (int s = 1; s < 4; s++)
                    {
                        int sat = (int)((at + s * 0.25) * spb);
                        if (!outro) Rumble(buf, sat, root, 0.5f - s * 0.1f);
                        // An off-beat hat joins from bar 8 and the other sixteenths from bar 12.
                        if (bar >= 8 && s == 2) Hat(buf, sat, 0.11f, 16f, rnd);
                        if (bar >= 12 && s != 2) Hat(buf, sat, 0.04f, 110f, rnd);
                    }
                    if (!outro)
                    {
                        Sub(buf, (int)((at + 0.5) * spb), root * 2, (int)(spb * 0.45));
                    }
                    // A metallic clank hits beat 2 of every odd bar.
                    if (bar % 2 == 1 && b == 2) Clank(buf, (int)(at * spb), 0.16f);
                }
                if (bar >= 4 && bar % 4 == 0)
                {
                    // Drones start at bars 4, 8 and 12, two octaves above the root, and each lasts
                    // 16 beats. 1.189 and 1.498 are close to 2^(3/12) and 2^(7/12), which gives a
                    // minor triad. Volume grows with the bar: 0.086 at bar 4 and 0.118 at bar 12.
                    double root2 = chordRoot[bar / 4] * 4;
                    Drone(buf, (int)(bar * 4 * spb), new double[] { root2, root2 * 1.189, root2 * 1.498 }, (int)(spb * 16), 0.07f + bar * 0.004f);
                }
            }
            // The build starts at beat 56 (bar 14) and lasts 8 beats. Its smoothing coefficient
            // rises from 0.02 to 0.52, brightening the noise, while its level rises with the
            // square of progress to 0.25.
            int build = (int)((bars - 2) * 4 * spb);
            int bn = (int)(spb * 8);
            double bprev = 0;
            for (int i = 0; i < bn; i++)
            {
                double k = i / (double)bn;
                double raw = rnd.NextDouble() * 2 - 1;
                bprev += (raw - bprev) * (0.02 + 0.5 * k * k);
                Add(buf, build + i, (float)(bprev * 0.25 * k * k));
            }
            float peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            float gain = peak > 0 ? 1.2f / peak : 1f;
            float norm = (float)Math.Tanh(1.4);
            for (int i = 0; i < samples; i++)
                buf[i] = 0.92f * (float)Math.Tanh(buf[i] * gain * 1.4) / norm * 0.85f;
            return buf;
        }

        /// <summary>
        /// 3520 samples is 0.11 s. The sine runs one octave above freq with 0.4 of its second
        /// harmonic, and is pushed through tanh(2.5x) for grit. It fades in over 80 samples and
        /// decays with e^(-28t).
        /// </summary>
        private static void Rumble(float[] buf, int at, double freq, float vol)
        {
            int len = 3520;
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                ph += freq * 2 / SampleRate;
                double env = Math.Min(1, i / 80.0) * Math.Exp(-t * 28);
                double raw = Math.Sin(2 * Math.PI * ph) + 0.4 * Math.Sin(4 * Math.PI * ph);
                Add(buf, at + i, (float)(Math.Tanh(raw * 2.5) * vol * 0.5 * env));
            }
        }

        /// <summary>
        /// Takes no volume argument: the level is fixed at 0.55 times a tanh(1.6x) sine. It fades
        /// in over 200 samples and out over the last 300, under an e^(-3t) decay.
        /// </summary>
        private static void Sub(float[] buf, int at, double freq, int len)
        {
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                ph += freq / SampleRate;
                double env = Math.Min(1, i / 200.0) * Math.Min(1, (len - i) / 300.0) * Math.Exp(-t * 3);
                Add(buf, at + i, (float)(Math.Tanh(Math.Sin(2 * Math.PI * ph) * 1.6) * 0.55 * env));
            }
        }

        private static void Drone(float[] buf, int at, double[] chord, int len, float vol)
        {
            // Holds one phase per detuned layer. The s / 9 below assumes three notes of three
            // layers each, which is what both callers pass.
            double[] ph = new double[chord.Length * 3];
            double prev = 0, filt = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double k = (double)i / len;
                // three detuned saw layers per note, through a swelling low-pass
                double s = 0;
                for (int n = 0; n < chord.Length; n++)
                    for (int l = 0; l < 3; l++)
                    {
                        int ix = n * 3 + l;
                        ph[ix] += chord[n] * (l == 0 ? 0.996 : l == 1 ? 1.0 : 1.005) / SampleRate;
                        ph[ix] -= Math.Floor(ph[ix]);
                        s += ph[ix] * 2 - 1;
                    }
                // The cutoff follows sin(πk), going from 180 Hz up to 880 Hz at the midpoint and
                // back. The two one-pole stages in series give a steeper slope than one.
                double fc = 180 + 700 * Math.Sin(Math.PI * k);
                double a = 1 - Math.Exp(-2 * Math.PI * fc / SampleRate);
                prev += (s / 9 - prev) * a;
                filt += (prev - filt) * a;
                // The level rises over the first eighth of the note and falls over the last sixth.
                double env = Math.Min(1, k * 8) * Math.Min(1, (1 - k) * 6);
                Add(buf, at + i, (float)(filt * vol * 3 * env));
            }
        }

        private static void Clank(float[] buf, int at, float vol)
        {
            // 0.35 s is 11200 samples. A 431 Hz carrier is phase-modulated by 1253 Hz with index 3
            // decaying with e^(-20t), which gives an inharmonic metallic attack. A plain 977 Hz
            // partial is added at 0.3.
            int len = (int)(SampleRate * 0.35);
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double mod = Math.Sin(2 * Math.PI * 1253 * t) * 3 * Math.Exp(-t * 20);
                double tone = Math.Sin(2 * Math.PI * 431 * t + mod) * 0.7
                            + Math.Sin(2 * Math.PI * 977 * t) * 0.3;
                Add(buf, at + i, (float)(tone * vol * Math.Exp(-t * 14)));
            }
        }

        // Ascending noise sweep: mixed just before each new version.
        public static float[] RenderRiser(float seconds)
        {
            // The fixed seed makes every call with the same length return the same sweep.
            int n = (int)(SampleRate * seconds);
            float[] b = new float[n];
            Random rnd = new Random(31);
            double prev = 0, prev2 = 0;
            for (int i = 0; i < n; i++)
            {
                double k = i / (double)n;
                double raw = rnd.NextDouble() * 2 - 1;
                // The smoothing coefficient opens from 0.01 to 0.46 as k goes from 0 to 1, so the
                // noise brightens. The difference term hp adds extra highs on top.
                prev += (raw - prev) * (0.01 + 0.45 * k * k);
                double hp = prev - prev2; prev2 = prev;
                b[i] = (float)((prev * 0.6 + hp * 0.8) * 0.35 * k * k);
            }
            // accelerating noise bursts through the climax
            double t = 0;
            // Bursts start every 0.25 s and tighten to 0.06 s near the end. Each lasts 0.08 s
            // (2560 samples), decays with e^(-45t) and grows from 0.25 to 1 times 0.45. Example
            // for 4 s: at t = 3.6, k = 0.9 and the spacing is about 0.079 s. Bursts are clipped at
            // n rather than wrapped, and lengths of 0.05 s or less get none.
            while (t < seconds - 0.05)
            {
                double k = t / seconds;
                double spacing = 0.25 - 0.19 * k;
                int at = (int)(t * SampleRate);
                int tl = (int)(0.08 * SampleRate);
                for (int i = 0; i < tl && at + i < n; i++)
                    b[at + i] += (float)((rnd.NextDouble() * 2 - 1) * 0.45 * (0.25 + 0.75 * k)
                        * Math.Exp(-i / (double)SampleRate * 45));
                t += spacing;
            }
            return b;
        }

        // Transition hit: ~2.2s pitch-dropping sub thud + noise burst.
        public static float[] RenderImpact()
        {
            // 2.2 s is 70400 samples. The pitch falls from 128 Hz toward 38 Hz with e^(-9t), and
            // the body is saturated by tanh(2.2x).
            int n = (int)(SampleRate * 2.2);
            float[] b = new float[n];
            Random rnd = new Random(32);
            double ph = 0, prev = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                double fq = 38 + 90 * Math.Exp(-t * 9);
                ph += fq / SampleRate;
                double body = Math.Tanh(Math.Sin(2 * Math.PI * ph) * 2.2) * Math.Exp(-t * 2.2);
                double raw = rnd.NextDouble() * 2 - 1;
                // A first-difference of fresh noise, fading with e^(-1.6t), adds the noisy burst
                // on top of the body.
                double hp = raw - prev; prev = raw;
                double burst = hp * 0.35 * Math.Exp(-t * 1.6);
                b[i] = (float)(body * 0.8 + burst);
            }
            return b;
        }

        /// <summary>
        /// Every voice writes through here. The index is wrapped into [0, n), so hits that run past
        /// the end continue at the start and negative indexes count back from the end. Example:
        /// with n = 1000, index 1005 lands on 5 and -3 lands on 997.
        /// </summary>
        static void Add(float[] buf, int i, float v)
        {
            int n = buf.Length;
            buf[((i % n) + n) % n] += v;
        }

        private static void Kick(float[] buf, int at)
        {
            // 0.42 s is 13440 samples. The pitch falls from 161 to 46 Hz. The body is a clean sine
            // with no saturation, unlike HardKick and RaveKick, and a 120-sample click marks the
            // attack.
            int len = (int)(SampleRate * 0.42);
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double f = 46 + 115 * Math.Exp(-t * 30);
                ph += 2 * Math.PI * f / SampleRate;
                double body = Math.Exp(-t * 6);
                double click = i < 120 ? (1 - i / 120.0) * 0.35 * Math.Sin(i * 1.7) : 0;
                Add(buf, at + i, (float)(Math.Sin(ph) * body + click));
            }
        }

        private static void Hat(float[] buf, int at, float vol, float decay, Random rnd)
        {
            // A decay below 30 selects a 0.22 s tail, and 30 or more selects 0.05 s. So 14 gives
            // 7040 samples, while 30 itself already gets the short 1600.
            int len = (int)(SampleRate * (decay < 30 ? 0.22 : 0.05));
            double prev = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double raw = rnd.NextDouble() * 2 - 1;
                // The difference between successive noise values removes low content, leaving a
                // bright hiss.
                double hp = raw - prev;
                prev = raw;
                Add(buf, at + i, (float)(hp * vol * 0.5 * Math.Exp(-t * decay)));
            }
        }

        private static void Clap(float[] buf, int at, float vol, Random rnd)
        {
            // 0.25 s is 8000 samples. The noise is smoothed by lp and then differenced, which
            // leaves a middle band.
            int len = (int)(SampleRate * 0.25);
            double prev = 0, lp = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double raw = rnd.NextDouble() * 2 - 1;
                lp += (raw - lp) * 0.35;
                double bp = lp - prev;
                prev = lp;
                // three quick bursts then tail
                double burst = t < 0.03 ? Math.Exp(-((t % 0.01) * 300)) : Math.Exp(-(t - 0.03) * 18);
                // During the first 30 ms the envelope restarts every 10 ms, decaying to about e^-3
                // before each restart, which gives three quick spikes. After that the tail decays
                // with e^(-18(t - 0.03)).
                Add(buf, at + i, (float)(bp * vol * 2.2 * burst));
            }
        }

        private static void Bass(float[] buf, int at, double freq, int len)
        {
            // saw through a decaying low-pass
            double ph = 0, filt = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                ph += freq / SampleRate;
                ph -= Math.Floor(ph);
                double saw = ph * 2 - 1;
                // The cutoff falls from 1060 Hz to 160 Hz with e^(-22t). A 60-sample attack and
                // e^(-9t) decay shape the level.
                double fc = 160 + 900 * Math.Exp(-t * 22);
                double a = 1 - Math.Exp(-2 * Math.PI * fc / SampleRate);
                filt += (saw - filt) * a;
                double env = Math.Min(1, i / 60.0) * Math.Exp(-t * 9);
                Add(buf, at + i, (float)(filt * 0.42 * env));
            }
        }

        private static void Reese(float[] buf, int at, double freq, int len)
        {
            // detuned dark bass (solo break flavour)
            double p1 = 0, p2 = 0, filt = 0;
            // The cutoff is fixed at 700 Hz, so the coefficient is computed once rather than per
            // sample.
            double a = 1 - Math.Exp(-2 * Math.PI * 700 / SampleRate);
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                p1 += freq * 0.995 / SampleRate; p1 -= Math.Floor(p1);
                p2 += freq * 1.006 / SampleRate; p2 -= Math.Floor(p2);
                // The two saws differ by 1.1% of freq, so they beat at 0.011 * freq: 1.21 Hz for
                // 110 Hz. The sum fades in over 80 samples and out over the last 200.
                double raw = (p1 * 2 - 1) + (p2 * 2 - 1);
                filt += (raw - filt) * a;
                double env = Math.Min(1, i / 80.0) * Math.Min(1, (len - i) / 200.0);
                Add(buf, at + i, (float)(Math.Tanh(filt * 0.9) * 0.30 * env));
            }
        }

        private static void Ride(float[] buf, int at, float vol, Random rnd)
        {
            // 0.5 s is 16000 samples. Differenced noise is mixed with fixed 5200 and 7350 Hz
            // partials, all under an e^(-7t) decay.
            int len = (int)(SampleRate * 0.5);
            double prev = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double raw = rnd.NextDouble() * 2 - 1;
                double hp = raw - prev; prev = raw;
                // high metallic partials for shimmer
                double m = Math.Sin(2 * Math.PI * 5200 * t) * 0.3 + Math.Sin(2 * Math.PI * 7350 * t) * 0.2;
                Add(buf, at + i, (float)((hp * 0.7 + m) * vol * Math.Exp(-t * 7)));
            }
        }

        private static void SuperSaw(float[] buf, int at, double[] chord, int len, float vol, double cutoff)
        {
            // Seven copies per note spread ±1.1%, about ±19 cents.
            double[] det = new double[] { -0.011, -0.007, -0.003, 0, 0.003, 0.007, 0.011 };
            double[] ph = new double[chord.Length * det.Length];
            // Start phases are random but seeded from the start position, so each position renders
            // the same way and the shared generator of the track is left untouched.
            Random rnd = new Random(at);
            for (int n = 0; n < ph.Length; n++) ph[n] = rnd.NextDouble();
            double f = 0, f2 = 0;
            for (int i = 0; i < len; i++)
            {
                double k = (double)i / len;
                double s = 0;
                for (int n = 0; n < chord.Length; n++)
                    for (int d = 0; d < det.Length; d++)
                    {
                        int ix = n * det.Length + d;
                        ph[ix] += chord[n] * (1 + det[d]) / SampleRate;
                        ph[ix] -= Math.Floor(ph[ix]);
                        s += ph[ix] * 2 - 1;
                    }
                // The cutoff opens from 70% to 100% of the given value across the note. Two
                // one-pole stages in series filter the averaged saws.
                double fc = cutoff * (0.7 + 0.3 * k);
                double a = 1 - Math.Exp(-2 * Math.PI * fc / SampleRate);
                f += (s / ph.Length - f) * a;
                f2 += (f - f2) * a;
                // A 640-sample (20 ms) attack and 2560-sample (80 ms) release. The factor 4 makes
                // up for dividing the sum by the oscillator count.
                double env = Math.Min(1, i / 640.0) * Math.Min(1, (len - i) / 2560.0);
                Add(buf, at + i, (float)(f2 * vol * 4 * env));
            }
        }

        // piano-like additive bell: fundamental + inharmonic partials, fast decay
        private static void Piano(float[] buf, int at, double[] chord, float vol)
        {
            // 0.45 s is 14400 samples. Every chord note is played an octave up, with partials at
            // 1, 2.003, 3.01 and 4.02 times, each decaying faster than the one before.
            int len = (int)(SampleRate * 0.45);
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double s = 0;
                foreach (double f in chord)
                {
                    double fq = f * 2;
                    s += Math.Sin(2 * Math.PI * fq * t) * Math.Exp(-t * 7);
                    s += 0.5 * Math.Sin(2 * Math.PI * fq * 2.003 * t) * Math.Exp(-t * 11);
                    s += 0.25 * Math.Sin(2 * Math.PI * fq * 3.01 * t) * Math.Exp(-t * 16);
                    s += 0.12 * Math.Sin(2 * Math.PI * fq * 4.02 * t) * Math.Exp(-t * 22);
                }
                // A 40-sample attack avoids a click. tanh(0.5s) keeps dense chords from growing
                // without bound.
                double env = Math.Min(1, i / 40.0);
                Add(buf, at + i, (float)(Math.Tanh(s * 0.5) * vol * env));
            }
        }

        private static void HardKick(float[] buf, int at)
        {
            // 0.32 s is 10240 samples. The pitch falls from 230 to 48 Hz with the fast e^(-38t).
            // tanh(3.2x) squares off the body, and a 90-sample click sits on top.
            int len = (int)(SampleRate * 0.32);
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double f = 48 + 182 * Math.Exp(-t * 38);
                ph += 2 * Math.PI * f / SampleRate;
                double env = Math.Exp(-t * 7.5);
                double body = Math.Tanh(Math.Sin(ph) * 3.2) * env;
                double click = i < 90 ? (1 - i / 90.0) * 0.5 * Math.Sin(i * 2.1) : 0;
                Add(buf, at + i, (float)((body + click) * 0.95));
            }
        }

        /// <summary>
        /// A saw through a state-variable filter. Going by the code, band accumulates the low-pass
        /// output and lp holds the band state. res damps that state, so the accent value 0.12 rings
        /// more sharply than 0.2.
        /// </summary>
        private static void Acid(float[] buf, int at, double freq, int len, double cutoff, float vol, bool acc)
        {
            double ph = 0, lp = 0, band = 0;
            double res = acc ? 0.12 : 0.2;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                ph += freq / SampleRate;
                ph -= Math.Floor(ph);
                double saw = ph * 2 - 1;
                // filter sweep with accent
                double fc = cutoff * (acc ? 2.2 : 1.4) * Math.Exp(-t * 18) + cutoff * 0.35;
                // The tuning term is capped at a 6400 Hz cutoff, so f stays near 2 sin(π/5) ≈ 1.18
                // at most.
                double f = 2 * Math.Sin(Math.PI * Math.Min(fc, 6400) / SampleRate);
                band += f * lp;
                double hp = saw - band - res * lp;
                lp += f * hp;
                // A 40-sample attack, a 120-sample release before the note ends, and e^(-6t). The
                // output is the low-pass state driven by 1.6 through tanh.
                double env = Math.Min(1, i / 40.0) * Math.Min(1, (len - i) / 120.0) * Math.Exp(-t * 6);
                Add(buf, at + i, (float)(Math.Tanh(band * 1.6) * vol * env));
            }
        }

        private static void Hoover(float[] buf, int at, double freq, int len, float vol)
        {
            // Five oscillators are detuned around the note from 0.985 to 1.016, one sits an octave
            // below and one an octave above. The last two are mixed at 0.6.
            double[] ph = new double[] { 0.985, 0.993, 1.0, 1.007, 1.016, 0.5, 2.0 };
            double[] osc = new double[ph.Length];
            double filt = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double s = 0;
                // Every note slides from 1.5 times its pitch down to its pitch, most of the way
                // within about 0.1 s. At 0.05 s it is still about 1.25 times.
                double sweep = 1 + 0.5 * Math.Exp(-t * 14);
                for (int d = 0; d < ph.Length; d++)
                {
                    osc[d] += freq * ph[d] * sweep / SampleRate;
                    osc[d] -= Math.Floor(osc[d]);
                    s += (osc[d] * 2 - 1) * (d >= 5 ? 0.6 : 1.0);
                }
                // A fixed coefficient of 0.35 softens the saw stack. The level fades in over 60
                // samples and out over 400, falling from 1 to 0.6 with e^(-5t).
                filt += (s / ph.Length - filt) * 0.35;
                double env = Math.Min(1, i / 60.0) * Math.Min(1, (len - i) / 400.0) * (0.6 + 0.4 * Math.Exp(-t * 5));
                Add(buf, at + i, (float)(Math.Tanh(filt * 2.5) * vol * env));
            }
        }

        // square-wave horn with a slight downward pitch drift
        private static void Horn(float[] buf, int at, double freq, float vol)
        {
            // 22400 samples is 0.7 s. The pitch drifts down 6% per second, so a 466.16 Hz horn
            // ends near 446.6 Hz. A second square a fifth above (1.5 times) is mixed at 0.4.
            int len = 22400;
            double ph = 0, ph2 = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double f = freq * (1 - 0.06 * t);
                ph += f / SampleRate; ph -= Math.Floor(ph);
                ph2 += f * 1.5 / SampleRate; ph2 -= Math.Floor(ph2);
                double s = ((ph < 0.5 ? 1 : -1) * 0.6 + (ph2 < 0.5 ? 1 : -1) * 0.4);
                double env = Math.Min(1, i / 60.0) * Math.Min(1, (len - i) / 800.0);
                Add(buf, at + i, (float)(s * vol * env));
            }
        }

        private static void Snare(float[] buf, int at, float vol, Random rnd)
        {
            // 0.2 s is 6400 samples. A tone falling from 250 toward 190 Hz decays with e^(-25t).
            // Differenced noise, decaying with e^(-18t), supplies the rattle.
            int len = (int)(SampleRate * 0.2);
            double prev = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double raw = rnd.NextDouble() * 2 - 1;
                double hp = raw - prev; prev = raw;
                double tone = Math.Sin(2 * Math.PI * (190 + 60 * Math.Exp(-t * 40)) * t) * Math.Exp(-t * 25);
                Add(buf, at + i, (float)((tone * 0.7 + hp * 0.8 * Math.Exp(-t * 18)) * vol));
            }
        }

        private static void Siren(float[] buf, int at, int len, float vol)
        {
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                double k = (double)i / len;
                double t = i / (double)SampleRate;
                // The pitch climbs from 700 to 1200 Hz across the length, with a ±250 Hz wobble at
                // 1.6 Hz. The level rises linearly from silence, so the siren is loudest just
                // before it stops.
                double f = 700 + 500 * k + 250 * Math.Sin(2 * Math.PI * 1.6 * t);
                ph += f / SampleRate;
                Add(buf, at + i, (float)(Math.Sin(2 * Math.PI * ph) * vol * k));
            }
        }

        // German techno: minor, steady four-to-the-floor with an EBM bass riff.
        private static float GermanBpm(int v) { return v == 0 ? 128f : v == 1 ? 132f : v == 2 ? 130f : 126f; }

        /// <summary>
        /// Renders a 16-bar loop of four-to-the-floor kicks under a per-variant EBM bass riff. The
        /// riff's filter opens toward mid-loop and closes again. Each variant adds its own colour:
        /// clanks, snare rolls, chord stabs or drones. A noise whoosh over the final bar leads into
        /// the next loop, then the pad is ducked and the mix limited.
        /// </summary>
        private static float[] RenderGerman(int variant)
        {
            float bpm = GermanBpm(variant);
            double spb = SampleRate * 60.0 / bpm;
            int samples = (int)(spb * 4 * 16);
            float[] buf = new float[samples];
            float[] pad = new float[samples];
            Random rnd = new Random(5100 + variant * 29);
            // The base root for variants 0 to 3 is 55, 41.2, 36.71 or 43.65 Hz.
            double r0 = variant == 0 ? 55.0 : variant == 1 ? 41.2 : variant == 2 ? 36.71 : 43.65;
            int[][] riff = new int[4][];
            riff[0] = new int[] { 0, 0, 12, 0, 0, 0, 12, 0, 0, 0, 12, 0, 3, 0, 12, 5 };
            riff[1] = new int[] { 0, 12, 0, 12, 0, 12, 0, 15, 0, 12, 0, 12, 10, 12, 7, 12 };
            riff[2] = new int[] { 0, 0, 0, 12, 0, 0, 3, 0, 0, 0, 0, 12, 0, 10, 0, 7 };
            // -99 marks a rest. The riff loop treats anything below -50 as one.
            riff[3] = new int[] { 0, -99, 0, 0, 12, 0, 0, -99, 0, -99, 0, 0, 15, 0, 12, 0 }; // -99 = skip
            int[] ri = riff[variant];
            // Semitone offsets per block of four bars. For example, variant 0 moves 0, -4, +3, -2.
            int[] roots = variant == 1 ? new int[] { 0, -4, -2, 0 }
                        : variant == 3 ? new int[] { 0, 3, -2, 0 }
                        : new int[] { 0, -4, 3, -2 };
            for (int bar = 0; bar < 16; bar++)
            {
                // root = r0 * 2^(offset / 12). With variant 0 in bars 4 to 7, 55 * 2^(-4/12) ≈
                // 43.65 Hz.
                double root = r0 * Math.Pow(2.0, roots[bar / 4] / 12.0);
                bool outro = bar == 15;
                // Filter opening per bar: 0.25 + 0.75 sin²(π(bar + 1) / 17). It is about 0.275 at
                // bars 0 and 15 and about 0.994 at bars 7 and 8. The bass cutoff 260 + 1400 * filt
                // therefore ranges from about 645 Hz to 1651 Hz.
                double filt = 0.25 + 0.75 * Math.Pow(Math.Sin(Math.PI * (bar + 1) / 17), 2);
                for (int beat = 0; beat < 4; beat++)
                {
                    int at = bar * 4 + beat;
                    // Only the last two beats of bar 15 lose the kick, and the claps there go with
                    // them.
                    bool kickHere = !(outro && beat >= 2);
                    if (kickHere) PunchKick(buf, (int)(at * spb));
                    if (bar >= 4 && (beat == 1 || beat == 3) && kickHere) Clap(buf, (int)(at * spb), 0.3f, rnd);
                    if (bar >= 2)
                        for (int s = 0; s < 4; s++) Hat(buf, (int)((at + s * 0.25) * spb), s == 2 ? 0.1f : 0.04f, s == 2 ? 30f : 130f, rnd);
                    if (variant == 3 && bar >= 4) Clank(buf, (int)((at + 0.75) * spb), 0.07f);
                    if (variant == 0 && bar >= 8 && beat == 3) Clank(buf, (int)((at + 0.5) * spb), 0.06f);
                }
                for (int s = 0; s < 16; s++)
                {
                    // Rests are skipped, and in the final bar only the first half of the riff
                    // plays.
                    if (ri[s] < -50 || (outro && s >= 8)) continue;
                    double f = root * Math.Pow(2.0, ri[s] / 12.0);
                    // Notes an octave or more above the root, and every beat's first sixteenth,
                    // are accented: louder, with a brighter filter start.
                    bool acc = ri[s] >= 12 || s % 4 == 0;
                    EbmBass(pad, (int)((bar * 4 + s * 0.25) * spb), f, (int)(spb * 0.22), 260 + 1400 * filt, acc ? 0.26f : 0.2f, acc);
                }
                // Variant 2 adds a rising snare roll over the second half of bars 7 and 15, from
                // 0.06 to 0.27.
                if (variant == 2 && (bar == 7 || bar == 15))
                    for (int s = 8; s < 16; s++)
                        Snare(buf, (int)((bar * 4 + s * 0.25) * spb), 0.06f + (s - 8) * 0.03f, rnd);
                double oct = root * 8;
                switch (variant)
                {
                    case 0:
                        break;
                    case 1:
                        if (bar >= 4)
                            for (int s = 0; s < 4; s++) Clank(buf, (int)((bar * 4 + s + 0.75) * spb), 0.05f);
                        break;
                    case 2:
                        if (bar >= 4)
                            for (int s = 0; s < 4; s += 2) Stab(pad, (int)((bar * 4 + s + 0.5) * spb), new double[] { oct * 0.5, oct * 0.5 * 1.189, oct * 0.5 * 1.498 }, 0.08f);
                        break;
                    case 3:
                        // Variant 3 starts a 16-beat drone every four bars, so one drone covers
                        // each block of four bars.
                        if (bar % 4 == 0) Drone(pad, (int)(bar * 4 * spb), new double[] { root * 4, root * 4 * 1.189, root * 4 * 1.498 }, (int)(spb * 16), 0.07f);
                        break;
                }
            }
            // transition: rising noise whoosh
            int to = (int)(spb * 60);
            // The whoosh starts at beat 60, the top of bar 15, and lasts four beats. It goes into
            // pad, so the per-beat ducking below shapes it too.
            int ts = (int)(spb * 4);
            double prev = 0;
            for (int i = 0; i < ts; i++)
            {
                double k = (double)i / ts;
                double raw = rnd.NextDouble() * 2 - 1;
                prev += (raw - prev) * (0.03 + 0.4 * k * k);
                double env = k * k;
                Add(pad, to + i, (float)(prev * 0.12 * env));
            }
            // The pad drops to half its level at each beat start and recovers with e^(-11x).
            for (int n = 0; n < samples; n++)
            {
                double b = (n % spb) / spb;
                pad[n] = (float)(pad[n] * (1.0 - 0.5 * Math.Exp(-b * 11)));
            }
            float[] mix = new float[samples];
            for (int i = 0; i < samples; i++) mix[i] = buf[i] + pad[i];
            float peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(mix[i]));
            float gain = peak > 0 ? 1.25f / peak : 1f;
            float norm = (float)Math.Tanh(1.5);
            for (int i = 0; i < samples; i++)
                mix[i] = 0.92f * (float)Math.Tanh(mix[i] * gain * 1.5) / norm * 0.85f;
            return mix;
        }

        private static void PunchKick(float[] buf, int at)
        {
            // 0.26 s is 8320 samples. The pitch falls from 202 to 52 Hz with the fast e^(-45t),
            // and the decay of e^(-11t) is short. A 70-sample click sits on top.
            int len = (int)(SampleRate * 0.26);
            double ph = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double f = 52 + 150 * Math.Exp(-t * 45);
                ph += 2 * Math.PI * f / SampleRate;
                double env = Math.Exp(-t * 11);
                double body = Math.Tanh(Math.Sin(ph) * 2.0) * env;
                double click = i < 70 ? (1 - i / 70.0) * 0.45 * Math.Sin(i * 2.4) : 0;
                Add(buf, at + i, (float)((body + click) * 0.95));
            }
        }

        /// <summary>
        /// The same state-variable filter shape as Acid, with fixed damping of 0.45. The oscillator
        /// is a saw plus a square one octave below.
        /// </summary>
        private static void EbmBass(float[] buf, int at, double freq, int len, double cutoff, float vol, bool acc)
        {
            // saw + square sub through a resonant filter - EBM bass character
            int len2 = len;
            double p1 = 0, p2 = 0, filt = 0, lp = 0;
            double res = 0.45;
            for (int i = 0; i < len2; i++)
            {
                double t = i / (double)SampleRate;
                p1 += freq / SampleRate; p1 -= Math.Floor(p1);
                p2 += freq * 0.5 / SampleRate; p2 -= Math.Floor(p2);
                double saw = (p1 * 2 - 1) * 0.7 + (p2 < 0.5 ? 0.5 : -0.5);
                // The cutoff starts at 2.7 times (accented) or 1.9 times (plain) the given value
                // and settles at 0.3 times. With a 645 Hz cutoff, an accent starts near 1741 Hz.
                double fc = cutoff * (acc ? 2.4 : 1.6) * Math.Exp(-t * 26) + cutoff * 0.3;
                double f = 2 * Math.Sin(Math.PI * Math.Min(fc, 6400) / SampleRate);
                filt += f * lp;
                double hp = saw - filt - res * lp;
                lp += f * hp;
                // A 30-sample attack and a 90-sample release keep each short note from clicking.
                double env = Math.Min(1, i / 30.0) * Math.Min(1, (len2 - i) / 90.0);
                Add(buf, at + i, (float)(Math.Tanh(filt * 1.8) * vol * env));
            }
        }

        /// <summary>
        /// Renders a 16-bar loop at 140 BPM with clap-roll turnarounds at bars 7 and 15. It starts
        /// with kicks, hats, offbeat bass and a dark supersaw pad. Later bars add a brighter pad,
        /// then piano hits from bar 8 and plucks from bar 12. Mixing follows the pad-duck and tanh
        /// limiter pattern with drive 1.3.
        /// </summary>
        static float[] RenderFirstRave()
        {
            float bpm = 140f;
            double spb = SampleRate * 60.0 / bpm;
            int samples = (int)(spb * 4 * 16);
            float[] buf = new float[samples];
            float[] pad = new float[samples];
            Random rnd = new Random(4242);
            double[][] c9 = new double[][] { new double[]{220.0, 261.63, 329.63}, new double[]{174.61, 220.0, 261.63}, new double[]{196.0, 261.63, 329.63}, new double[]{196.0, 246.94, 293.66} };
            double[] bassF = new double[] { 55.0, 43.65, 65.41, 49.0 };
            int[] arpSemi = new int[] { 0, 3, 6, 10, 12 };
            for (int bar = 0; bar < 16; bar++)
            {
                int c = (bar / 2) % 4;
                // The flag marks bars 7 and 15, which lose the kick on beat 3 and end in a clap
                // roll rising from 0.06 to 0.33.
                bool outro = bar == 7 || bar == 15;
                for (int beat = 0; beat < 4; beat++)
                {
                    int at = bar * 4 + beat;
                    bool kickHere = !(outro && beat == 3);
                    if (kickHere) Kick(buf, (int)(at * spb));
                    Hat(buf, (int)((at + 0.5) * spb), 0.17f, 15f, rnd);
                    if (bar >= 4) Hat(buf, (int)((at + 0.25) * spb), 0.05f, 95f, rnd);
                    if (bar >= 4) Hat(buf, (int)((at + 0.75) * spb), 0.06f, 95f, rnd);
                    if (bar >= 4 && (beat == 1 || beat == 3) && kickHere)
                        Clap(buf, (int)(at * spb), 0.3f, rnd);
                    // The bass jumps an octave on the off-beat after beat 3 and is left out
                    // wherever the kick is.
                    if (kickHere) Bass(pad, (int)((at + 0.5) * spb), bassF[c] * (beat == 3 ? 2 : 1), (int)(spb * 0.42));
                }
                if (outro)
                {
                    for (int s = 0; s < 16; s++)
                        Clap(buf, (int)((bar * 4 + s * 0.25) * spb), 0.06f + s * 0.018f, rnd);
                }
                // Eight-beat pads tile every other bar: dark and quiet (0.05 at 900 Hz) in bars 0
                // to 3, then 0.11 at 4200 Hz.
                if (bar % 2 == 0) SuperSaw(pad, (int)(bar * 4 * spb), c9[c], (int)(spb * 8), bar < 4 ? 0.05f : 0.11f, bar < 4 ? 900 : 4200);
                if (bar >= 8)
                    foreach (int semi in arpSemi)
                        Piano(pad, (int)((bar * 4 + semi * 0.25) * spb), c9[c], 0.16f);
                if (bar >= 12)
                    for (int s = 0; s < 16; s++)
                        Pluck(pad, (int)((bar * 4 + s * 0.25) * spb), c9[c][s % 3] * (s % 6 >= 3 ? 4 : 2), 0.05f, 0.5f);
            }
            for (int i = 0; i < samples; i++)
            {
                double bar = (i % spb) / spb;
                // At 0.75 depth the pad falls to a quarter of its level at each beat start.
                pad[i] = (float)(pad[i] * (1.0 - 0.75 * Math.Exp(-bar * 9)));
            }
            float[] mix = new float[samples];
            for (int i = 0; i < samples; i++) mix[i] = buf[i] + pad[i];
            float peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(mix[i]));
            float gain = peak > 0 ? 1.15f / peak : 1f;
            float norm = (float)Math.Tanh(1.3);
            for (int i = 0; i < samples; i++)
                mix[i] = 0.92f * (float)Math.Tanh(mix[i] * gain * 1.3) / norm * 0.85f;
            return mix;
        }

        /// <summary>
        /// Renders a 16-bar loop into a single buffer: kick, hats, a sixteenth-note bass and claps.
        /// On top, variant 0 adds dub chord stabs with two echoes and other values an echoed pluck
        /// melody. The buffer is limited in place with drive 1.25.
        /// </summary>
        static float[] RenderTechno(int variant)
        {
            float bpm = variant == 0 ? 128f : 124f;
            int bars = 16;
            double spb = SampleRate * 60.0 / bpm;
            int samples = (int)(spb * 4 * bars);
            float[] buf = new float[samples];
            Random rnd = new Random(variant == 0 ? 1234 : 777);
            // per-bar groove; variant varies the low end.
            for (int bar = 0; bar < bars; bar++)
            {
                for (int beat = 0; beat < 4; beat++)
                {
                    int at = bar * 4 + beat;
                    // Only beat 3 of the final bar counts as outro. It loses the kick and gets
                    // four rising claps.
                    bool outro = bar == bars - 1 && beat >= 3;
                    if (!outro)
                        Kick(buf, (int)(at * spb));
                    // hats on the 16ths between kicks, accent on the off-beat
                    for (int s = 0; s < 4; s++)
                    {
                        int sat = (int)((at + s * 0.25) * spb);
                        // Hats fall on the three sixteenths after each beat, with a long accent on
                        // the off-beat. The random volume of the quiet hats draws from rnd before
                        // Hat draws its own noise, so that call order also fixes the sound.
                        if (s != 0) Hat(buf, sat, s == 2 ? 0.16f : 0.07f + (float)rnd.NextDouble() * 0.04f, s == 2 ? 14f : 90f, rnd);
                        if (s != 0)
                        {
                            // pitched bassline
                            double bf = variant == 0
                                ? ((bar % 4 == 3) ? 65.41 : 55.0)
                                : ((bar % 8 >= 6) ? 49.0 : 41.2);
                            // The bass plays every sixteenth except the downbeat. Variant 0 uses
                            // 55 Hz, or 65.41 in every fourth bar. Other values use 41.2, or 49 in
                            // bars 6 and 7 of each eight. The last sixteenth of odd bars rises by
                            // 1.5, a fifth.
                            Bass(buf, sat, bf * ((s == 3 && bar % 2 == 1) ? 1.5 : 1.0), (int)(spb * 0.24));
                        }
                        if (outro) Clap(buf, sat, 0.12f + s * 0.05f, rnd);
                    }
                    // Claps on beats 1 and 3 start at bar 3.
                    if (bar >= 3 && (beat == 1 || beat == 3) && !outro)
                        Clap(buf, (int)(at * spb), 0.28f, rnd);
                }
            }
            // dub chord stabs with echoes
            if (variant == 0)
            {
                // Echoes repeat at 0.75 and 1.5 beats, at volumes 0.08 and 0.035 after the 0.18
                // hit.
                int dubs = (int)(spb * 0.75);
                int dst = (int)(spb * 0.75 * 2.0); // third echo returns even fainter
                for (int bar = 0; bar < bars; bar++)
                {
                    if (bar < 7) continue;
                    // From bar 7, each bar gets a stab at beat 3.75 that leads into the next bar.
                    // The chord switches in bars 7, 11 and 15.
                    int at = (int)((bar * 4 + 3.75) * spb);
                    double[] chord = new double[] { 220.0, 261.63, 329.63 };
                    if (bar % 4 == 3) chord = new double[] { 196.0, 246.94, 293.66 };
                    Stab(buf, at, chord, 0.18f);
                    Stab(buf, at + dubs, chord, 0.08f);
                    Stab(buf, at + dst, chord, 0.035f);
                }
            }
            else
            {
                // pluck melody with an echo, brightening over the track
                double[] arpS = new double[] { 329.63, 0, 392.0, 329.63, 0, 440.0, 0, 293.66, 329.63, 0, 493.88, 0, 392.0, 0, 329.63, 587.33 };
                for (int bar = 4; bar < bars; bar++)
                    for (int s = 0; s < 16; s++)
                    {
                        // Zero entries in arpS are rests.
                        if (arpS[s] <= 0) continue;
                        int at = (int)((bar * 4 + s * 0.25) * spb);
                        // Brightness rises across bars 4 to 15: k = (bar - 4) / 12, so bright goes
                        // from 0.08 to about 0.31. Each note is played an octave down, with a
                        // quieter copy 0.75 beat later.
                        float k = (float)(bar - 4) / (bars - 4);
                        Pluck(buf, at, arpS[s] * 0.5, 0.11f, 0.08f + k * 0.25f);
                        Pluck(buf, at + (int)(spb * 0.75), arpS[s] * 0.5, 0.04f, 0.08f + k * 0.25f);
                    }
            }
            // soft limit
            float peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            // The limiter keeps the same shape as the other tracks but scales the peak to 1.1 and
            // drives by 1.25, for a lighter squash.
            float gain = peak > 0 ? 1.1f / peak : 1f;
            float norm = (float)Math.Tanh(1.25);
            for (int i = 0; i < samples; i++)
                buf[i] = 0.92f * (float)Math.Tanh(buf[i] * gain * 1.25) / norm * 0.85f;
            return buf;
        }

        /// <summary>
        /// Renders a 32-bar loop with fill bars at 15 and 31. Hard kicks, rumble, a Reese bass and
        /// an accented acid riff come in first. Hoovers join from bar 8, ride and supersaw pads
        /// from bar 16, and plucks from bar 24. The pad is saturated and gated together before the
        /// mix is limited.
        /// </summary>
        static float[] RenderRave(int variant)
        {
            float bpm = variant == 0 ? 148f : variant == 2 ? 150f : 145f;
            double spb = SampleRate * 60.0 / bpm;
            int samples = (int)(spb * 4 * 32);
            float[] buf = new float[samples];
            float[] pad = new float[samples];
            Random rnd = new Random(variant == 0 ? 4242 : variant == 2 ? 9090 : 3131);
            double[][] chords = variant == 0
                ? new double[][] {
                    new double[] { 220.0, 261.63, 329.63 }, new double[] { 174.61, 220.0, 261.63 },
                    new double[] { 196.0, 261.63, 329.63 }, new double[] { 196.0, 246.94, 293.66 } }
                : variant == 2
                ? new double[][] {
                    new double[] { 174.61, 207.65, 261.63 }, new double[] { 138.59, 174.61, 207.65 },
                    new double[] { 207.65, 261.63, 311.13 }, new double[] { 155.56, 196.0, 233.08 } }
                : new double[][] {
                    new double[] { 164.81, 196.0, 246.94 }, new double[] { 130.81, 164.81, 196.0 },
                    new double[] { 196.0, 246.94, 293.66 }, new double[] { 146.83, 185.0, 220.0 } };
            double[] roots = variant == 0
                ? new double[] { 55.0, 43.65, 65.41, 49.0 }
                : variant == 2
                    ? new double[] { 43.65, 34.65, 51.91, 38.89 }
                    : new double[] { 41.2, 32.7, 49.0, 36.71 };
            // -1 marks a rest in each riff.
            int[] riff = variant == 0
                ? new int[] { 0, 0, 12, 0, 3, -1, 15, 0, 0, 7, -1, 12, 0, 3, 10, 0 }
                : variant == 2 ? new int[] { 0, 12, 0, -1, 0, 10, 0, 13, 0, -1, 12, 0, 7, 0, 15, 12 }
                : new int[] { 0, -1, 12, 0, 0, 7, 0, -1, 12, 0, 3, 0, 0, 10, 12, -1 };
            // The accent pattern is shared by all variants and raises both the volume and the
            // filter resonance of the acid notes.
            bool[] acc = new bool[] { true, false, true, false, false, false, true, false,
                                      true, false, false, true, false, false, true, false };
            for (int bar = 0; bar < 32; bar++)
            {
                int c = (bar / 2) % 4;
                // Bars 15 and 31 cut kick, rumble, claps and Reese on beats 2 and 3 and add a
                // rising clap roll. Bar 8 onwards counts as middle.
                bool fill = bar == 15 || bar == 31;
                bool mid = bar >= 8;
                for (int beat = 0; beat < 4; beat++)
                {
                    int at = bar * 4 + beat;
                    bool cut = fill && beat >= 2;
                    if (!cut)
                    {
                        HardKick(buf, (int)(at * spb));
                        for (int s = 1; s < 4; s++)
                            Rumble(pad, (int)((at + s * 0.25) * spb), roots[c], 0.55f - s * 0.1f);
                    }
                    Hat(buf, (int)((at + 0.5) * spb), 0.2f, 13f, rnd);
                    if (bar >= 4) Hat(buf, (int)((at + 0.25) * spb), 0.06f, 95f, rnd);
                    if (bar >= 4) Hat(buf, (int)((at + 0.75) * spb), 0.07f, 95f, rnd);
                    if (bar >= 16) Ride(buf, (int)(at * spb), 0.05f, rnd);
                    if (mid && (beat == 1 || beat == 3) && !cut)
                    {
                        Clap(buf, (int)(at * spb), 0.36f, rnd);
                        // A second, quieter clap 220 samples (about 6.9 ms) later thickens the
                        // hit.
                        Clap(buf, (int)(at * spb) + 220, 0.12f, rnd);
                    }
                    // The Reese plays on the off-beat from bar 4, one octave above the root.
                    if (!cut && bar >= 4) Reese(pad, (int)((at + 0.5) * spb), roots[c] * 2, (int)(spb * 0.45));
                }
                if (fill)
                {
                    for (int s = 0; s < 16; s++)
                        Clap(buf, (int)((bar * 4 + s * 0.25) * spb), 0.08f + s * 0.022f, rnd);
                }
                if (bar >= 2)
                {
                    // The cutoff ramps over each 16-bar half and resets: 300 + 2600 * (bar % 16) /
                    // 15 gives 2900 Hz at bar 15 and 300 Hz again at bar 16.
                    double prog = (bar % 16) / 15.0;
                    for (int s = 0; s < 16; s++)
                    {
                        if (riff[s] < 0) continue;
                        double f = roots[c] * 2 * Math.Pow(2.0, riff[s] / 12.0);
                        Acid(pad, (int)((bar * 4 + s * 0.25) * spb), f, (int)(spb * 0.24), 300 + 2600 * prog, acc[s] ? 0.2f : 0.13f, acc[s]);
                    }
                }
                if (mid && !fill)
                {
                    // Two hoovers at the chord's lowest note, on beats 1.5 and 3, in the middle
                    // bars outside fills.
                    Hoover(pad, (int)((bar * 4 + 1.5) * spb), chords[c][0], (int)(spb * 0.7), 0.13f);
                    Hoover(pad, (int)((bar * 4 + 3) * spb), chords[c][0], (int)(spb * 0.9), 0.13f);
                }
                if (bar >= 16 && bar % 2 == 0) SuperSaw(pad, (int)(bar * 4 * spb), chords[c], (int)(spb * 8), 0.13f, 5200);
                if (bar >= 24)
                    for (int s = 0; s < 16; s++)
                        Pluck(pad, (int)((bar * 4 + s * 0.25) * spb), chords[c][s % 3] * (s % 6 >= 3 ? 4 : 2), 0.05f, 0.6f);
            }
            for (int i = 0; i < samples; i++)
            {
                double x = (i % spb) / spb;
                // The gate drops the pad to 0.2 at each beat start. tanh(1.8p) / 1.8 * 1.4 lifts
                // quiet pad material by 1.4 and caps loud parts near 0.78 before the gate.
                double gate = 1.0 - 0.8 * Math.Exp(-x * 8);
                pad[i] = (float)(Math.Tanh(pad[i] * 1.8) / 1.8 * 1.4 * gate);
            }
            float[] mix = new float[samples];
            for (int i = 0; i < samples; i++) mix[i] = buf[i] * 1.1f + pad[i];
            float peak = 0;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs(mix[i]));
            float gain = peak > 0 ? 1.25f / peak : 1f;
            float norm = (float)Math.Tanh(1.6);
            for (int i = 0; i < samples; i++)
                mix[i] = 0.92f * (float)Math.Tanh(mix[i] * gain * 1.6) / norm * 0.85f;
            return mix;
        }

        // detuned saw chord through a decaying low-pass
        private static void Stab(float[] buf, int at, double[] chord, float vol)
        {
            // 0.5 s is 16000 samples. Two saws per note at 0.997 and 1.004 times the note are
            // summed. The s / 6 below assumes three notes, as every caller passes.
            int len = (int)(SampleRate * 0.5);
            double filt = 0;
            double[] ph = new double[chord.Length * 2];
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                double s = 0;
                for (int n = 0; n < chord.Length; n++)
                    for (int k = 0; k < 2; k++)
                    {
                        int ix = n * 2 + k;
                        ph[ix] += chord[n] * (k == 0 ? 0.997 : 1.004) / SampleRate;
                        ph[ix] -= Math.Floor(ph[ix]);
                        s += ph[ix] * 2 - 1;
                    }
                // The cutoff falls from 2500 Hz toward 300 Hz with e^(-9t). The level decays with
                // e^(-6t), and the factor 2 makes up for the averaging.
                double fc = 300 + 2200 * Math.Exp(-t * 9);
                double a = 1 - Math.Exp(-2 * Math.PI * fc / SampleRate);
                filt += (s / 6 - filt) * a;
                Add(buf, at + i, (float)(filt * vol * 2 * Math.Exp(-t * 6)));
            }
        }

        // square pluck through a decaying low-pass; bright sets the filter opening
        private static void Pluck(float[] buf, int at, double freq, float vol, float bright)
        {
            // 9600 samples is 0.3 s. The cutoff starts at 200 + 4000 * bright Hz and falls toward
            // 200 with e^(-14t): bright 0.5 starts at 2200 Hz. The level decays with e^(-10t).
            int len = 9600;
            double ph = 0, filt = 0;
            for (int i = 0; i < len; i++)
            {
                double t = i / (double)SampleRate;
                ph += freq / SampleRate;
                ph -= Math.Floor(ph);
                double sq = ph < 0.5 ? 1 : -1;
                double fc = 200 + 4000f * bright * Math.Exp(-t * 14);
                double a = 1 - Math.Exp(-2 * Math.PI * fc / SampleRate);
                filt += (sq - filt) * a;
                Add(buf, at + i, (float)(filt * vol * Math.Exp(-t * 10)));
            }
        }
    }
}
