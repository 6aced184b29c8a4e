/*
 * Turns an enemy's death into cosmetic particle calls and landing sounds chosen by what its body
 * is made of. KindFor maps a definition to a DeathFxKind. Blow fires at the killing blow, Land and
 * LandSound fire when the corpse comes to rest, and Dissolve fires at the end of the linger; the
 * boss methods and Pop use fixed counts instead. Blow, Land and Dissolve share one decaying load:
 * only Blow adds to it, and all three read it to cut particle counts when many enemies die close
 * together. Sound clip names are looked up once the sound manager exists and are then cached in
 * static fields.
 */
using UnityEngine;

namespace MMO
{
    // EnemyDeathFx — what a body does when it dies, by what it is made of: the enemy announces
    // its own family the instant it stops fighting. Strictly cosmetic, all of it through EnemyFx.
    public static class EnemyDeathFx
    {
        // -- Load ---------------------------------------------------------------
        // A decaying load: each blow-apart adds to it, and a heavy load thins the effects.
        static float load, loadTime;

        /// <summary>
        /// Decays the stored load for the time since the last read, at e^(-2.5 per second), then
        /// stamps the time so the same interval is never decayed twice. For example, a load of 4
        /// read 0.2 s later becomes about 4 × 0.61 = 2.4, and read a full second later it becomes
        /// about 0.33.
        /// </summary>
        static float CurrentLoad()
        {
            float t = Time.time;
            load *= Mathf.Exp(-(t - loadTime) * 2.5f);
            loadTime = t;
            return load;
        }

        // How rich a death may be right now; one death counts once for the whole body.
        static float Quality(bool register)
        {
            float l = CurrentLoad();
            // The new death adds one only after the load has been read, so its own quality is
            // judged on the deaths before it. Only Blow passes true, which is why a death followed
            // by its Land and Dissolve still counts once.
            if (register) load = l + 1f;
            // Three tiers: load above 7 gives 0.40, above 3.5 gives 0.65, otherwise 1. For
            // example, five blow-aparts in the same instant read loads of 0 to 4, so only the
            // fifth drops to 0.65.
            return l > 7f ? 0.40f : l > 3.5f ? 0.65f : 1f;
        }

        /// <summary>
        /// Scales a particle count by quality and rounds it, with a floor of one so a thinned
        /// effect never vanishes outright. For example, a strong Flesh blow under heavy load gives
        /// N(7 × 1.35, 0.4) = round(3.78) = 4.
        /// </summary>
        static int N(float n, float q) { return Mathf.Max(1, Mathf.RoundToInt(n * q)); }

        // The kind a definition reads as: the asset if it set one, else the family.
        public static DeathFxKind KindFor(EnemyDefinition d)
        {
            // A null definition reads as plain flesh.
            if (d == null) return DeathFxKind.Flesh;
            // Flesh doubles as the Auto value, so any other setting on the asset wins outright,
            // and an asset left on Flesh always falls through to the family mapping below.
            if (d.deathFx != DeathFxKind.Flesh) return d.deathFx;
            switch (d.family)
            {
                case EnemyFamily.Skeleton: return DeathFxKind.Bones;
                case EnemyFamily.Ghost: return DeathFxKind.Spectral;
                case EnemyFamily.Golem: return DeathFxKind.Rubble;
                case EnemyFamily.Slime: return DeathFxKind.Goo;
                case EnemyFamily.Dragon: return DeathFxKind.Embers;
                case EnemyFamily.Insect: return DeathFxKind.Ichor;
                case EnemyFamily.Beast: return DeathFxKind.Beast;
            }
            // Families not listed above, including any that are added later, read as Flesh.
            return DeathFxKind.Flesh;
        }

        // -- Effects ------------------------------------------------------------
        static readonly Color BloodA = new Color(0.42f, 0.03f, 0.03f);
        static readonly Color BloodB = new Color(0.66f, 0.07f, 0.05f);
        static readonly Color BloodMist = new Color(0.50f, 0.06f, 0.05f, 0.45f);
        static readonly Color BloodPool = new Color(0.30f, 0.02f, 0.02f, 0.80f);
        static readonly Color BoneA = new Color(0.90f, 0.86f, 0.74f);
        static readonly Color BoneB = new Color(0.64f, 0.60f, 0.50f);
        static readonly Color BoneDust = new Color(0.62f, 0.58f, 0.62f, 0.6f);
        static readonly Color RockA = new Color(0.47f, 0.44f, 0.41f);
        static readonly Color RockB = new Color(0.27f, 0.25f, 0.24f);
        static readonly Color BasaltA = new Color(0.20f, 0.17f, 0.15f);
        static readonly Color BasaltB = new Color(0.62f, 0.22f, 0.06f);
        static readonly Color EmberHot = new Color(1.0f, 0.82f, 0.42f);
        static readonly Color Ember = new Color(1.0f, 0.48f, 0.12f);
        static readonly Color Soot = new Color(0.16f, 0.14f, 0.13f, 0.7f);
        static readonly Color Scorch = new Color(0.10f, 0.08f, 0.07f, 0.8f);
        static readonly Color IchorA = new Color(0.72f, 0.82f, 0.24f);
        static readonly Color IchorB = new Color(0.42f, 0.56f, 0.12f);
        static readonly Color Dust = new Color(0.47f, 0.42f, 0.36f, 0.6f);
        static readonly Color PoofCol = new Color(0.82f, 0.8f, 0.76f, 0.7f);

        /// <summary>The blow-apart: chunks and a mist by what the body is made of. Fired at the
        /// killing blow; the chunks fly up and along the blow's direction.</summary>
        public static void Blow(DeathFxKind kind, EnemyFamily fam, Vector3 chest, float groundY,
                                Vector3 dir, float scale, bool strong, bool small, Color body)
        {
            // Registers this death in the shared load and gets the quality for the effects that
            // follow.
            float q = Quality(true);
            // Every size argument below scales with s, so the clamp keeps both tiny and huge
            // enemies within 0.45 to 3.2 times the base sizes.
            float s = Mathf.Clamp(scale, 0.45f, 3.2f);
            dir.y = 0f;
            // The flattened blow direction is blended with up, then normalised. For example, dir
            // (1,0,0) gives (0.75,0.7,0), normalised to about (0.73,0.68,0), roughly 43° above the
            // ground. A zero or near-zero direction (squared length under 1e-4) sends the chunks
            // straight up.
            Vector3 up = (dir.sqrMagnitude > 1e-4f ? dir.normalized * 0.75f + Vector3.up * 0.7f : Vector3.up).normalized;
            // A strong kill multiplies both the chunk counts and the two speed arguments by 1.35
            // in most cases.
            float str = strong ? 1.35f : 1f;

            switch (kind)
            {
                case DeathFxKind.Flesh:
                    EnemyFx.Chunks(chest, up, 30f, BloodA, BloodB, N(7f * str, q), 2.2f * str, 4.2f * str, 0.050f * s, 0.100f * s, 0.9f, 1.5f, groundY, true);
                    EnemyFx.Puff(chest, BloodMist, EnemyFx.PuffKind.Smoke, N(4f, q), 0.4f, 1.3f, 0.30f * s, 0.60f * s, 0.55f, 0.20f * s, 0.10f, false, 35f);
                    break;
                case DeathFxKind.Beast:
                    EnemyFx.Chunks(chest, up, 32f, BloodA, BloodB, N(6f * str, q), 2.0f * str, 4.0f * str, 0.045f * s, 0.090f * s, 0.85f, 1.5f, groundY, true);
                    EnemyFx.Puff(chest, new Color(body.r, body.g, body.b, 0.85f), EnemyFx.PuffKind.Smoke, N(6f * str, q), 0.7f, 2.1f, 0.12f * s, 0.26f * s, 0.9f, 0.25f * s, 0.18f, false, 35f);
                    break;
                case DeathFxKind.Bones:
                    EnemyFx.Chunks(chest, up, 40f, BoneA, BoneB, N(7f * str, q), 2.0f * str, 4.0f * str, 0.060f * s, 0.120f * s, 1.4f, 1.7f, groundY, false);
                    EnemyFx.Puff(chest, BoneDust, EnemyFx.PuffKind.Smoke, N(6f, q), 0.4f, 1.3f, 0.50f * s, 1.00f * s, 0.9f, 0.35f * s, -0.04f, false, 35f);
                    break;
                case DeathFxKind.Spectral:
                    // Spectral bodies throw no chunks at all, only glow and smoke in the body's
                    // own colour.
                    EnemyFx.Puff(chest, body, EnemyFx.PuffKind.Glow, N(18f, q), 0.8f, 2.4f, 0.12f, 0.34f, 1.2f, 0.50f * s, -0.35f, true, 35f);
                    EnemyFx.Puff(chest, new Color(body.r, body.g, body.b, 0.45f), EnemyFx.PuffKind.Smoke, N(6f, q), 0.3f, 1.0f, 0.60f * s, 1.20f * s, 1.0f, 0.40f * s, -0.10f, true, 35f);
                    break;
                case DeathFxKind.Rubble:
                    EnemyFx.Chunks(chest, up, 45f, RockA, RockB, N(9f * str, q), 2.4f * str, 4.8f * str, 0.100f * s, 0.200f * s, 1.5f, 1.9f, groundY, false);
                    EnemyFx.Puff(chest, Dust, EnemyFx.PuffKind.Dirt, N(8f, q), 0.8f, 2.0f, 0.90f * s, 1.80f * s, 1.2f, 0.60f * s, -0.04f, true, 35f);
                    break;
                case DeathFxKind.Goo:
                    // The second goo colour is the body colour at 60% brightness, with full alpha.
                    Color gooDark = new Color(body.r * 0.6f, body.g * 0.6f, body.b * 0.6f);
                    // Goo ignores the blow direction and sprays from straight up.
                    EnemyFx.Chunks(chest, Vector3.up, 55f, body, gooDark, N(10f * str, q), 2.0f * str, 4.5f * str, 0.080f * s, 0.160f * s, 1.0f, 1.6f, groundY, true);
                    EnemyFx.Puff(chest, body, EnemyFx.PuffKind.Spark, N(10f, q), 2.0f, 5.0f, 0.10f, 0.22f, 0.55f, 0.30f * s, 1.5f, true, 35f);
                    break;
                case DeathFxKind.Embers:
                    EnemyFx.Puff(chest, EmberHot, EnemyFx.PuffKind.Glow, N(4f, q), 0f, 0.4f, 0.70f * s, 1.10f * s, 0.35f, 0.10f, 0f, false, 35f);
                    EnemyFx.Puff(chest, Ember, EnemyFx.PuffKind.Spark, N(16f * str, q), 2.0f, 5.5f, 0.05f, 0.12f, 0.9f, 0.40f * s, -0.2f, true, 35f);
                    EnemyFx.Puff(chest, Soot, EnemyFx.PuffKind.Smoke, N(6f, q), 0.5f, 1.4f, 0.60f * s, 1.20f * s, 1.1f, 0.35f * s, -0.08f, true, 35f);
                    // Embers add chunks only for Golem and Skeleton families. Here strong scales
                    // the count but not the speed arguments, and other fire creatures get sparks,
                    // glow and soot only.
                    if (fam == EnemyFamily.Golem)
                        EnemyFx.Chunks(chest, up, 45f, BasaltA, BasaltB, N(8f * str, q), 2.4f, 4.6f, 0.100f * s, 0.200f * s, 1.5f, 1.9f, groundY, false);
                    else if (fam == EnemyFamily.Skeleton)
                        EnemyFx.Chunks(chest, up, 40f, BasaltA, BoneB, N(6f * str, q), 2.0f, 4.0f, 0.060f * s, 0.120f * s, 1.3f, 1.7f, groundY, false);
                    break;
                case DeathFxKind.Ichor:
                    EnemyFx.Chunks(chest, up, 35f, IchorA, IchorB, N(7f * str, q), 2.0f * str, 4.0f * str, 0.045f * s, 0.090f * s, 0.8f, 1.5f, groundY, true);
                    EnemyFx.Puff(chest, IchorA, EnemyFx.PuffKind.Spark, N(6f, q), 1.5f, 3.5f, 0.05f, 0.10f, 0.4f, 0.20f * s, 1.2f, true, 35f);
                    break;
            }

            // Small bodies get an extra pale poof on top of whatever their kind produced.
            if (small)
                EnemyFx.Puff(chest, PoofCol, EnemyFx.PuffKind.Smoke, N(7f, q), 1.0f, 2.4f, 0.25f * s, 0.5f * s, 0.45f, 0.2f * s, -0.05f, false, 35f);
        }

        /// <summary>The landing: what the body leaves where it comes to rest — a dust kick, then a
        /// pool, a bone heap, rubble, a goo splat, scorch or an ichor stain by what it is made of.</summary>
        public static void Land(DeathFxKind kind, EnemyFamily fam, Vector3 ground, Vector3 dir, float scale,
                                bool small, bool heavyBody, Color body)
        {
            // Reads the load without adding to it, since Blow already counted this death.
            float q = Quality(false);
            float s = Mathf.Clamp(scale, 0.45f, 3.2f);
            dir.y = 0f;
            // With no usable direction, fwd is zero and the blood pool below sits directly under
            // the body.
            Vector3 fwd = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.zero;
            float groundY = ground.y;

            // The dust kick is skipped for ghosts and for small bodies; small bodies get the poof
            // at the end instead. A heavy body raises the count from 7 to 12 and the second speed
            // argument from 1.8 to 2.6.
            if (kind != DeathFxKind.Spectral && !small)
                EnemyFx.Puff(ground + Vector3.up * 0.1f, Dust, EnemyFx.PuffKind.Dirt, N(heavyBody ? 12f : 7f, q), 0.6f, heavyBody ? 2.6f : 1.8f, 0.5f * s, 1.1f * s, 0.95f, 0.55f * s, -0.02f, true, 82f);

            switch (kind)
            {
                case DeathFxKind.Flesh:
                case DeathFxKind.Beast:
                    // The pool is pushed 0.3 × s along the blow direction. A small body gets
                    // roughly half the size and 1 instead of 2 as the last argument.
                    EnemyFx.Decal(ground + fwd * 0.3f * s, BloodPool, (small ? 0.55f : 1.05f) * s, 6f, small ? 1 : 2);
                    break;
                case DeathFxKind.Bones:
                    EnemyFx.Chunks(ground + Vector3.up * 0.35f * s, Vector3.up, 72f, BoneA, BoneB, N(small ? 5f : 11f, q), 1.2f, 2.8f, 0.06f * s, 0.14f * s, 1.7f, 1.8f, groundY, false);
                    EnemyFx.Puff(ground + Vector3.up * 0.15f, BoneDust, EnemyFx.PuffKind.Dirt, N(6f, q), 0.4f, 1.2f, 0.6f * s, 1.2f * s, 1.1f, 0.5f * s, -0.03f, true, 80f);
                    break;
                case DeathFxKind.Rubble:
                    EnemyFx.Chunks(ground + Vector3.up * 0.5f * s, Vector3.up, 68f, RockA, RockB, N(12f, q), 1.5f, 3.6f, 0.10f * s, 0.24f * s, 1.8f, 2.0f, groundY, false);
                    EnemyFx.Decal(ground, new Color(0.18f, 0.16f, 0.15f, 0.6f), 1.6f * s, 6f, 1);
                    break;
                case DeathFxKind.Goo:
                    Color splat = new Color(body.r * 0.85f, body.g * 0.85f, body.b * 0.85f, 0.9f);
                    EnemyFx.Decal(ground, splat, (small ? 0.8f : 1.6f) * s, 6f, small ? 1 : 2);
                    EnemyFx.Chunks(ground + Vector3.up * 0.2f * s, Vector3.up, 80f, body, splat, N(small ? 4f : 9f, q), 1.2f, 3.0f, 0.06f * s, 0.13f * s, 0.9f, 1.8f, groundY, true);
                    break;
                case DeathFxKind.Embers:
                    EnemyFx.Decal(ground, Scorch, 1.4f * s, 7f, 1);
                    EnemyFx.Puff(ground + Vector3.up * 0.3f, Ember, EnemyFx.PuffKind.Spark, N(12f, q), 0.8f, 2.6f, 0.05f, 0.10f, 1.6f, 0.6f * s, -0.12f, true, 35f);
                    EnemyFx.Puff(ground + Vector3.up * 0.3f, Soot, EnemyFx.PuffKind.Smoke, N(5f, q), 0.3f, 0.9f, 0.7f * s, 1.3f * s, 1.6f, 0.5f * s, -0.10f, true, 35f);
                    break;
                case DeathFxKind.Ichor:
                    // The ichor stain reuses IchorB's colour at 0.75 alpha.
                    EnemyFx.Decal(ground, new Color(IchorB.r, IchorB.g, IchorB.b, 0.75f), (small ? 0.6f : 1.0f) * s, 5f, 1);
                    break;
            }

            // Small bodies end on a ground poof unless they are spectral, mirroring the poof Blow
            // gave them.
            if (small && kind != DeathFxKind.Spectral)
                EnemyFx.Puff(ground + Vector3.up * 0.1f, PoofCol, EnemyFx.PuffKind.Smoke, N(5f, q), 0.6f, 1.6f, 0.25f * s, 0.5f * s, 0.5f, 0.3f * s, -0.03f, true, 80f);
        }

        /// <summary>The vanish at the end of the corpse linger.</summary>
        public static void Dissolve(Vector3 center, float scale, Color body)
        {
            // Another read-only load check, so a late dissolve is thinned along with everything
            // else but never adds to the load.
            float q = Quality(false);
            float s = Mathf.Clamp(scale, 0.45f, 3.2f);
            EnemyFx.Puff(center, body, EnemyFx.PuffKind.Glow, N(14f, q), 0.4f, 1.6f, 0.10f, 0.30f, 1.4f, 0.55f * s, -0.45f, true, 35f);
            EnemyFx.Puff(center, new Color(body.r, body.g, body.b, 0.35f), EnemyFx.PuffKind.Smoke, N(5f, q), 0.2f, 0.8f, 0.8f * s, 1.5f * s, 1.3f, 0.5f * s, -0.15f, true, 35f);
        }

        // -- Boss presentation --------------------------------------------------
        // A boss's death is a set-piece of its own: pulses in the boss's theme colour, then a
        // collapse that outsizes the trash one.

        public static void BossPulse(Vector3 center, Color theme, float scale)
        {
            // Boss effects use their own wider clamp (0.8 to 3.5), and their counts are fixed, so
            // a boss death is never thinned by the load.
            float s = Mathf.Clamp(scale, 0.8f, 3.5f);
            Vector3 j = Random.insideUnitSphere * 0.45f * s;
            // The jitter is a random point within 0.45 × s, mirrored to the upper half so each
            // pulse never starts below the centre.
            j.y = Mathf.Abs(j.y);
            EnemyFx.Puff(center + j, theme, EnemyFx.PuffKind.Glow, 5, 0f, 0.6f, 0.9f * s, 1.5f * s, 0.4f, 0.15f, 0f, false, 35f);
            // The sparks are the theme colour pushed 45% of the way toward white, so they read
            // brighter than the glow.
            EnemyFx.Puff(center + j, Color.Lerp(theme, Color.white, 0.45f), EnemyFx.PuffKind.Spark, 16, 3f, 7f, 0.06f, 0.14f, 0.55f, 0.3f * s, 0.6f, false, 35f);
            EnemyFx.Puff(center + j, new Color(theme.r * 0.3f, theme.g * 0.3f, theme.b * 0.3f, 0.6f), EnemyFx.PuffKind.Smoke, 5, 0.6f, 1.6f, 0.8f * s, 1.4f * s, 0.9f, 0.3f * s, -0.08f, true, 35f);
        }

        public static void BossCollapse(Vector3 ground, Color theme, float scale)
        {
            // Fixed counts of 18 and 20, again independent of the load.
            float s = Mathf.Clamp(scale, 0.8f, 3.5f);
            EnemyFx.Puff(ground + Vector3.up * 0.15f, Dust, EnemyFx.PuffKind.Dirt, 18, 1.5f, 4.2f, 1.0f * s, 2.0f * s, 1.5f, 1.0f * s, -0.02f, true, 84f);
            EnemyFx.Puff(ground + Vector3.up * 0.4f, theme, EnemyFx.PuffKind.Glow, 20, 1.0f, 3.5f, 0.15f, 0.4f, 1.6f, 0.9f * s, -0.3f, true, 35f);
        }

        /// <summary>A quick vanish: a puff of soot and a few chunks.</summary>
        public static void Pop(Vector3 center, float scale)
        {
            // Pop neither reads nor adds to the load, so its counts of 10 and 8 hold regardless of
            // how many deaths are nearby.
            float s = Mathf.Clamp(scale, 0.45f, 3.2f);
            EnemyFx.Puff(center, Soot, EnemyFx.PuffKind.Smoke, 10, 1.2f, 3f, 0.5f * s, 1f * s, 0.9f, 0.3f * s, -0.05f, false, 35f);
            // The chunks treat the ground as one metre times s below the centre. For example, s =
            // 2 puts the ground 2 m down.
            EnemyFx.Chunks(center, Vector3.up, 60f, BloodA, Soot, 8, 3f, 6f, 0.05f * s, 0.11f * s, 1f, 1.6f, center.y - 1f * s, true);
        }

        // -- Sounds -------------------------------------------------------------
        // Clip names are resolved once, as soon as the sound manager exists.

        static string sBody, sBones, sGoo, sEmber, sRubble, sPoof;
        /// <summary>
        /// Stays false, and every cached name stays null, until the first Resolve that finds a
        /// sound manager.
        /// </summary>
        static bool resolved;

        // Missing clip → a stock fallback; nothing is lost.
        static string Pick(string want, string fallback) { return SoundManager.Has(want) ? want : fallback; }

        static void Resolve()
        {
            // Until the sound manager exists, each call returns early and the lookup is retried on
            // the next death.
            if (resolved || SoundManager.Instance == null) return;
            // Set before the picks, so a later call never repeats them.
            resolved = true;
            sBody = Pick("body_fall", "hit_heavy");
            sBones = Pick("bones_collapse", "enemy_die_skeleton");
            sGoo = Pick("slime_splat", "enemy_die_slime");
            sEmber = Pick("ember_hiss", "fire");
            sRubble = Pick("rubble_fall", "enemy_spawn");
            sPoof = Pick("creature_poof", "dodge");
        }

        /// <summary>The voice the corpse makes the moment it comes to rest.</summary>
        public static void LandSound(DeathFxKind kind, bool small, bool heavyBody, Vector3 pos)
        {
            Resolve();
            // If the sound manager still does not exist, the landing is silent.
            if (!resolved) return;
            // Small bodies always get the poof, whatever their kind, including spectral.
            if (small) { EnemyDirector.Sound(sPoof, pos, 0.30f, 0.10f); return; }
            switch (kind)
            {
                case DeathFxKind.Spectral: break; // a ghost fades without a thump
                case DeathFxKind.Bones: EnemyDirector.Sound(sBones, pos, 0.50f, 0.10f); break;
                case DeathFxKind.Goo: EnemyDirector.Sound(sGoo, pos, 0.45f, 0.10f); break;
                case DeathFxKind.Rubble: EnemyDirector.Sound(sRubble, pos, 0.65f, 0.12f); break;
                // Embers play two sounds: the hiss and the ordinary body fall, and the fall is
                // louder for a heavy body.
                case DeathFxKind.Embers:
                    EnemyDirector.Sound(sEmber, pos, 0.35f, 0.12f);
                    EnemyDirector.Sound(sBody, pos, heavyBody ? 0.45f : 0.30f, 0.10f);
                    break;
                // Flesh, Beast and Ichor all share the plain body fall.
                default: EnemyDirector.Sound(sBody, pos, heavyBody ? 0.50f : 0.32f, 0.10f); break;
            }
        }
    }
}
