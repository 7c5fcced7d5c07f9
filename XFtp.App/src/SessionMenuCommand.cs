namespace XFtp.App;

/// <summary>세션 메뉴와 단축키가 같은 명령 이름을 쓰게 한다.</summary>
public enum SessionMenuCommand
{
  /// <summary>사이트 목록 창 열기.</summary>
  SiteManager,

  /// <summary>서버 쪽 선택 항목 이름 바꾸기.</summary>
  RenameRemote,

  /// <summary>서버 쪽 선택 항목 지우기.</summary>
  DeleteRemote,

  /// <summary>양쪽 목록 새로 고침.</summary>
  Refresh,

  /// <summary>양쪽 창틀 표시 전환.</summary>
  ToggleTrees,

  /// <summary>선택 연결 대상으로 접속.</summary>
  Connect,

  /// <summary>서버 연결 끊기.</summary>
  Disconnect,

  /// <summary>이 컴퓨터 쪽 선택 항목 올리기.</summary>
  Upload,

  /// <summary>서버 쪽 선택 항목 내려받기.</summary>
  Download,

  /// <summary>검색 상자로 초점 옮기기.</summary>
  FocusSearch,

  /// <summary>양쪽 현재 폴더 비교.</summary>
  Compare,

  /// <summary>동기화 탐색 켜기·끄기.</summary>
  ToggleSynchronizedBrowsing,

  /// <summary>현재 연결 지점 즐겨찾기 추가.</summary>
  AddBookmark,
}
