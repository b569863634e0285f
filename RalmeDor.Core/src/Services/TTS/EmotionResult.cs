namespace RalmeDor.Core.Services.TTS;

// 情绪张弛深度处理结果
public record EmotionResult(
    string CleanText,         // 剥离了情绪标记的正常文本
    double EmotionIntensity,  // 语气浓度
    double ElevenStyle        // ElevenLabs 中的 Style 参数
)
{
    // 识别出的叙事场景强度标签
    public StoryBeat? StoryBeat { get; init; }
}
