namespace SYVADEX
{
    // One queued blood hit: the player's own hit or a gore splash, at chart coordinates U, V.
    internal struct VisorBloodRequest
    {
        internal float U;
        internal float V;
        internal bool Gore;
        internal float Strength;
        internal float Near;
        /// <summary>
        /// Gib is set only by Splash; own hits leave it false.
        /// </summary>
        internal bool Gib;
        // The impact's angle on the chart; HasAngle false leaves the angle to the planner.
        internal bool HasAngle;
        internal float Angle;
        internal float TintR;
        internal float TintG;
        internal float TintB;
        internal float TintA;
        internal float EnqueuedAt;

        /// <summary>
        /// Gore, Near, tint and angle keep their defaults: no gore, a zero tint and HasAngle false,
        /// so the planner chooses the angle.
        /// </summary>
        internal static VisorBloodRequest OwnHit(float u, float v, float strength, float enqueuedAt)
        {
            return new VisorBloodRequest { U = u, V = v, Strength = strength, EnqueuedAt = enqueuedAt };
        }

        // The tint travels per request, not per stamp, so requests already queued keep the tint
        // they were made with if the settings change.
        internal static VisorBloodRequest Splash(float u, float v, float near, bool gib, bool hasAngle,
            float angle, float tintR, float tintG, float tintB, float tintA, float enqueuedAt)
        {
            // Strength stays 0 for a splash; its size comes through Near and Gib instead.
            return new VisorBloodRequest
            {
                U = u,
                V = v,
                Gore = true,
                Near = near,
                Gib = gib,
                HasAngle = hasAngle,
                Angle = angle,
                TintR = tintR,
                TintG = tintG,
                TintB = tintB,
                TintA = tintA,
                EnqueuedAt = enqueuedAt,
            };
        }
    }

    // One stamp as the rain pass reads it, in vec4 uniforms. Which fields mean what depends on
    // the kind.
    internal struct VisorBloodStamp
    {
        /// <summary>
        /// The kind is stored as a float in Bx, since the rain pass receives only vec4 uniforms.
        /// </summary>
        internal const int KindMap = 0;
        internal const int KindRun = 1;
        internal const int KindRest = 2;

        internal float Ax;
        internal float Ay;
        internal float Az;
        internal float Aw;

        internal float Bx;
        internal float By;
        internal float Bz;
        internal float Bw;

        internal float Cx;
        internal float Cy;
        internal float Cz;
        internal float Cw;

        internal int Kind
        {
            // Adding 0.5 before the cast rounds a kind that came back as 1.9999 up to 2, Rest;
            // this holds only for kinds of 0 or more.
            get { return (int)(Bx + 0.5f); }
        }

        /// <summary>
        /// A holds position, size and rotation; B holds kind, map, strength and front; C.x holds
        /// mix, and Cy and Cz stay 0.
        /// </summary>
        internal static VisorBloodStamp ForMap(float x, float y, float size, float rotation,
            int map, float strength, float front, float mix)
        {
            return new VisorBloodStamp
            {
                Ax = x,
                Ay = y,
                Az = size,
                Aw = rotation,
                Bx = KindMap,
                By = map,
                Bz = strength,
                Bw = front,
                Cx = mix,
                Cw = 0f,
            };
        }

        /// <summary>
        /// A holds both ends, x0, y0 to x1, y1; rest picks KindRest over KindRun; B and C carry
        /// half, thickness, bead, mix, flatness and bead thickness.
        /// </summary>
        internal static VisorBloodStamp ForRun(float x0, float y0, float x1, float y1,
            bool rest, float half, float thickness, float bead, float mix, float flatness, float beadThickness)
        {
            return new VisorBloodStamp
            {
                Ax = x0,
                Ay = y0,
                Az = x1,
                Aw = y1,
                Bx = rest ? KindRest : KindRun,
                By = half,
                Bz = thickness,
                Bw = bead,
                Cx = mix,
                Cy = flatness,
                Cz = beadThickness,
                Cw = 0f,
            };
        }
    }
}
