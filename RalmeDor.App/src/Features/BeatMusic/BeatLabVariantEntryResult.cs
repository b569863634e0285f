namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// 빠른 변형 갈래 시작으로 만든 결과를 화면에 알리기 위한 레코드입니다.
/// UI는 이 결과를 보고 등록된 변형 이름과 미리보기 경로 같은 정보를 표시할 수 있습니다.
/// </summary>
public sealed record BeatLabVariantEntryResult(
    /// <summary>어떤 방식의 빠른 진입이었는지 알려 줍니다.</summary>
    BeatLabVariantEntryMode Mode,
    /// <summary>pack에 등록된 변형 이름입니다.</summary>
    string VariantName,
    /// <summary>결과를 바로 들어 볼 수 있는 파일 경로입니다.</summary>
    string PreviewPath,
    /// <summary>함께 import된 자동 섞기 방식의 개수입니다.</summary>
    int ImportedAutoFxCount,
    /// <summary>화면에 보여 줄 요약입니다.</summary>
    string Summary);
