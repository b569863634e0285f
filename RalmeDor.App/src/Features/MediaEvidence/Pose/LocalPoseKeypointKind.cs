/*
 * Numbers 17 body keypoints from 0 to 16 in the COCO order, from the nose down to the ankles, left
 * before right.
 */
namespace RalmeDor.App.Features.MediaEvidence.Pose;

internal enum LocalPoseKeypointKind
{
    Nose,
    LeftEye,
    RightEye,
    LeftEar,
    RightEar,
    LeftShoulder,
    RightShoulder,
    LeftElbow,
    RightElbow,
    LeftWrist,
    RightWrist,
    LeftHip,
    RightHip,
    LeftKnee,
    RightKnee,
    LeftAnkle,
    RightAnkle
}
