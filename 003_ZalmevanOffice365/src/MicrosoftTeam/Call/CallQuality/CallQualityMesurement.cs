/*
 * Grades each call segment's audio, video and video-based screen sharing quality as unknown, poor
 * or good, separately for each of its two directions, then rolls those grades up into a session
 * and then into overall counters. ApplyQuality must run on the segments before
 * PatchQuality(session, segments) folds them into the session. That fold must come before
 * PatchQuality(overallStat, session), which reads the session's grades.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject;

namespace Zalmevan.Office365.MicrosoftTeam.Call.CallQuality
{
    public class CallQualityMesurement
    {
        /// <summary>
        /// The grades are ordered unknown &lt; poor &lt; good, and the session fold depends on that
        /// order through Math.Max, so changing these values changes which grade wins.
        /// </summary>
        private const int unknown = 0;
        private const int poor = 2;
        private const int good = 8;

        /// <summary>
        /// Stores all six grades on the segment itself, where the session fold later reads them.
        /// </summary>
        public static void ApplyQuality(CallSegment segment)
        {
            segment.audioQuality_cle_clr = CalculateAudioQuality_cle_clr(segment);
            segment.videoBasedScreenSharingQuality_cle_clr = CalculateVBSSQuality_cle_clr(segment);
            segment.videoQuality_cle_clr = CalculateVideoQuality_cle_clr(segment);
            segment.audioQuality_clr_cle = CalculateAudioQuality_clr_cle(segment);
            segment.videoBasedScreenSharingQuality_clr_cle = CalculateVBSSQuality_clr_cle(segment);
            segment.videoQuality_clr_cle = CalculateVideoQuality_clr_cle(segment);
        }

        /// <summary>
        /// Without a jitter value the grade is unknown, while a missing loss rate or round-trip
        /// time does not count against it. Example: jitter 20 with loss 6 gives poor because 6 is
        /// not below 5, and jitter 20 with neither value gives good.
        /// </summary>
        private static int CalculateAudioQuality_cle_clr(CallSegment stream)
        {
            if (!stream.averageAudioNetworkJitter_cle_clr.HasValue)
                return unknown;

            var jitter = stream.averageAudioNetworkJitter_cle_clr;
            var packetLoss = stream.averagePacketLossRate_cle_clr;
            var rtt = stream.averageRoundTripTime_cle_clr;

            return jitter < 30 && (!packetLoss.HasValue || packetLoss < 5) && (!rtt.HasValue || rtt < 500) ? good : poor;
        }

        /// <summary>
        /// Same audio rules, applied to the _clr_cle measurements.
        /// </summary>
        private static int CalculateAudioQuality_clr_cle(CallSegment stream)
        {
            if (!stream.averageAudioNetworkJitter_clr_cle.HasValue)
                return unknown;

            var jitter = stream.averageAudioNetworkJitter_clr_cle;
            var packetLoss = stream.averagePacketLossRate_clr_cle;
            var rtt = stream.averageRoundTripTime_clr_cle;

            return jitter < 30 && (!packetLoss.HasValue || packetLoss < 5) && (!rtt.HasValue || rtt < 500) ? good : poor;
        }

        /// <summary>
        /// Unlike audio, screen sharing needs both round-trip time and loss rate, otherwise it is
        /// unknown; loss 4 with round-trip 500 is poor.
        /// </summary>
        private static int CalculateVBSSQuality_clr_cle(CallSegment stream)
        {
            if (!stream.averageRoundTripTime_clr_cle.HasValue || !stream.averagePacketLossRate_clr_cle.HasValue)
                return unknown;

            var rtt = stream.averageRoundTripTime_clr_cle;
            var packetLoss = stream.averagePacketLossRate_clr_cle;

            return packetLoss < 5 && rtt < 500 ? good : poor;
        }

        private static int CalculateVBSSQuality_cle_clr(CallSegment stream)
        {
            if (!stream.averageRoundTripTime_cle_clr.HasValue || !stream.averagePacketLossRate_cle_clr.HasValue)
                return unknown;

            var rtt = stream.averageRoundTripTime_cle_clr;
            var packetLoss = stream.averagePacketLossRate_cle_clr;

            return packetLoss < 5 && rtt < 500 ? good : poor;
        }

        /// <summary>
        /// The combined counters are not exclusive: a session with good audio and unknown video
        /// increments both goodSessions and unKnownSessions, so their total can exceed the number
        /// of sessions.
        /// </summary>
        internal static void PatchQuality(OverallCallStat overallStat, CallSession session)
        {
            overallStat.audioGoodSessions += (session.audioQuality == good ? 1 : 0);
            overallStat.audioPoorSessions += (session.audioQuality == poor ? 1 : 0);
            overallStat.audioUnknownSessions += (session.audioQuality == unknown ? 1 : 0);

            overallStat.videoGoodSessions += (session.videoQuality == good ? 1 : 0);
            overallStat.videoPoorSessions += (session.videoQuality == poor ? 1 : 0);
            overallStat.videoUnknownSessions += (session.videoQuality == unknown ? 1 : 0);

            overallStat.vbssGoodSessions += (session.videoBasedScreenSharingQuality == good ? 1 : 0);
            overallStat.vbssPoorSessions += (session.videoBasedScreenSharingQuality == poor ? 1 : 0);
            overallStat.vbssUnknownSessions += (session.videoBasedScreenSharingQuality == unknown ? 1 : 0);

            overallStat.goodSessions += (session.audioQuality == good || session.videoQuality == good || session.videoBasedScreenSharingQuality == good ? 1 : 0);
            overallStat.poorSessions += (session.audioQuality == poor || session.videoQuality == poor || session.videoBasedScreenSharingQuality == poor ? 1 : 0);
            overallStat.unKnownSessions += (session.audioQuality == unknown || session.videoQuality == unknown || session.videoBasedScreenSharingQuality == unknown ? 1 : 0);
        }

        /// <summary>
        /// Keeps the highest grade per media type across all segments, so one good segment makes
        /// the session good even if the others are poor. Callers take the _cle_clr grades and other
        /// participants the _clr_cle grades. The session's existing grades also take part in the
        /// maximum, and an empty list leaves them unchanged.
        /// </summary>
        internal static void PatchQuality(CallSession session, List<CallSegment> segments)
        {
            foreach (var segment in segments)
            {
                if (session.isCaller)
                {
                    session.audioQuality = Math.Max(session.audioQuality, segment.audioQuality_cle_clr);
                    session.videoBasedScreenSharingQuality = Math.Max(session.videoBasedScreenSharingQuality, segment.videoBasedScreenSharingQuality_cle_clr);
                    session.videoQuality = Math.Max(session.videoQuality, segment.videoQuality_cle_clr);
                }
                else
                {
                    session.audioQuality = Math.Max(session.audioQuality, segment.audioQuality_clr_cle);
                    session.videoBasedScreenSharingQuality = Math.Max(session.videoBasedScreenSharingQuality, segment.videoBasedScreenSharingQuality_clr_cle);
                    session.videoQuality = Math.Max(session.videoQuality, segment.videoQuality_clr_cle);
                }
            }
        }

        /// <summary>
        /// Good needs a frame rate from 25 to 30 inclusive and a round-trip time under 500 when
        /// present, so 24 or 31 gives poor; packet loss is ignored.
        /// </summary>
        private static int CalculateVideoQuality_cle_clr(CallSegment stream)
        {
            if (!stream.averageVideoFrameRate_cle_clr.HasValue)
                return unknown;

            var rtt = stream.averageRoundTripTime_cle_clr;
            var frameRate = stream.averageVideoFrameRate_cle_clr;

            return frameRate >= 25 && frameRate <= 30 && (!rtt.HasValue || rtt < 500) ? good : poor;
        }

        /// <summary>
        /// Same video rules, applied to the _clr_cle measurements.
        /// </summary>
        private static int CalculateVideoQuality_clr_cle(CallSegment stream)
        {
            if (!stream.averageVideoFrameRate_clr_cle.HasValue)
                return unknown;

            var rtt = stream.averageRoundTripTime_clr_cle;
            var frameRate = stream.averageVideoFrameRate_clr_cle;

            return frameRate >= 25 && frameRate <= 30 && (!rtt.HasValue || rtt < 500) ? good : poor;
        }
    }
}
