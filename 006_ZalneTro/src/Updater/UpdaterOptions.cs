namespace Updater;

public sealed record UpdaterOptions
{
    // §7.2 표준 주기의 미세 비동기화
    public TimeSpan PollJitterMax { get; init; } = TimeSpan.FromSeconds(60);
    // §7.2 매니페스트 조회 전체 타임아웃
    public TimeSpan ManifestTimeout { get; init; } = TimeSpan.FromSeconds(30);
    // §9.3 다운로드 Step 무음 타이머
    public TimeSpan DownloadStepTimeout { get; init; } = TimeSpan.FromSeconds(100);
    // §10.1 spaceReserveBytes 기본 2 GiB
    public long SpaceReserveBytes { get; init; } = 2L * 1024 * 1024 * 1024;
    // §7.4 SACT-10 디스크 부족 경고 기준 (CSDS 보류 22)
    public long DiskWarnThresholdBytes { get; init; } = 20L * 1024 * 1024 * 1024;
    // §7.4 디스크 검사 주기
    public TimeSpan DiskCheckInterval { get; init; } = TimeSpan.FromHours(24);
    // §7.4 partial 보호 나이 기준(§10.3)
    public TimeSpan PartialProtectionAge { get; init; } = TimeSpan.FromDays(7);
    // §7.7.2 공급 정체 warningId(supply-stalled) 재경고 주기
    public TimeSpan SupplyStalledRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    // §13.2 license-document 주기 폴링 최솟값(60분) — 케이스 K 재서명을 발견하는 상한
    public TimeSpan LicenseDocumentInterval { get; init; } = TimeSpan.FromMinutes(60);
    // §7.7.2 만료 없는 거부(license-rejected) 재경고 주기
    public TimeSpan LicenseRejectedRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    // §7.7.2 만료 임박(license-expiring) 재경고 주기
    public TimeSpan LicenseExpiringRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    public int LicenseValidUntilWarnDays { get; init; } = 14; // §7.7.2(7일→14일)
    // §10 Request 파일 폴 주기 — 이벤트 Watcher의 일시 우회가 잔존 분을 회수(§7.2)
    public TimeSpan PollRequestCheckSlice { get; init; } = TimeSpan.FromSeconds(2);
    // 파일시스템 이벤트 누락을 드물게 추가로 회수하는 최대 지연
    public TimeSpan PollRequestMaxAge { get; init; } = TimeSpan.FromMinutes(10);
    // 운영 조작에 의한 폴 요청 사이의 최소 간격
    public TimeSpan PollRequestMinInterval { get; init; } = TimeSpan.FromSeconds(30);
    // §13.3 download-progress 2초 주기 갱신
    public TimeSpan ProgressWriteInterval { get; init; } = TimeSpan.FromSeconds(2);
    public int LicenseDocumentExpiresWarnDays { get; init; } = 7; // §13.4
    // §7.7.2 일정 이탈(propagationMode 미지원 등) warningId — 만료 없으므로 ID당 하루 1회(§13.4)
    public TimeSpan DeviationRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    // 엔진 사전조건(.NET 런타임) 점검 주기 + 미충족 시 재시도 주기 + 재경고 주기
    public TimeSpan PrerequisiteCheckInterval { get; init; } = TimeSpan.FromHours(24);
    public TimeSpan PrerequisiteRetryInterval { get; init; } = TimeSpan.FromHours(1);
    public TimeSpan PrerequisiteRewarnInterval { get; init; } = TimeSpan.FromHours(24);
    // §7.3 단일 실행 뮤텍스
    public string MutexName { get; init; } = @"Global\EvralinUpdater";
}
