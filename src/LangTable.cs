/*
 * Builds the run-time translation data. Fill takes a dictionary owned by the caller and, through
 * the helper R, stores one new nine-element string array for each simplified-Chinese source text,
 * using that text as the key. Because the key is the exact source string, a lookup has to match it
 * character for character, including full-width punctuation, leading spaces, arrows and format
 * placeholders. Fill only adds or replaces entries and never clears the dictionary, so it works on
 * an empty dictionary or on one that already holds other keys. The class keeps no state of its
 * own: everything ends up in the dictionary passed in.
 */
using System.Collections.Generic;

namespace SaveManager
{
    /// <summary>
    /// 简体中文 → 9 种语言。Fill 是运行时查表 T(中文原文) 的数据：每条 9 个值，
    /// 顺序 = Lang.Names 去掉简体中文 = { "中文(繁)", "English", "日本語", "한국어", "Русский",
    /// "Deutsch", "Français", "Español", "Português (Brasil)" }。
    /// 不翻：心语等无归属词 / 游戏路径 / 枚举内部名 / 版本 / 纯键名。
    /// Feeds Fill() only; every row keeps 9 values in the order above.
    /// Not translated on purpose: untranslatable words,
    /// game paths, internal enum names, versions, bare key names.
    /// </summary>
    internal static class LangTable
    {
        /// <summary>
        /// Packs the nine translations of one source text into a new array and stores it under key.
        /// The parameter order is the array order, so index 0 is traditional Chinese and index 8 is
        /// Brazilian Portuguese. For example, R(t, "开", "開", "ON", …, "LIG") makes t["开"][1] equal
        /// "ON" and t["开"][8] equal "LIG". If two arguments in a call are swapped, the text
        /// silently moves into the wrong language column, and nothing here detects it.
        /// </summary>
        private static void R(Dictionary<string, string[]> t,
            string key, string hant, string en, string ja, string ko,
            string ru, string de, string fr, string es, string pt)
        {
            // Uses the indexer rather than Add, so a key that is already present is replaced
            // instead of throwing; if the same source text were registered twice, the later row
            // would win. A null key still throws ArgumentNullException from the dictionary. Null
            // or empty translation values are stored without any check.
            t[key] = new string[] { hant, en, ja, ko, ru, de, fr, es, pt };
        }

        /// <summary>
        /// Registers each row in turn. Every row below has a distinct key, so the order of the rows
        /// does not change the result. A null t fails on the first R call with a
        /// NullReferenceException, before any entry is written.
        /// </summary>
        public static void Fill(Dictionary<string, string[]> t)
        {
            // Labels for saving and for quitting to the menu. Similar wordings such as "保存并退出" and
            // "保存并退出到主菜单" are different keys, and each gets its own translation rather than
            // sharing one.
            R(t, "存档", "存檔", "Save", "セーブ", "저장", "Сохранить", "Speichern", "Sauvegarder", "Guardar", "Salvar");
            R(t, "保存并退出", "儲存並退出", "Save & quit", "セーブして終了", "저장 후 종료", "Сохранить и выйти", "Speichern & beenden", "Sauvegarder et quitter", "Guardar y salir", "Salvar e sair");
            R(t, "存档后回到主菜单", "儲存後回到主選單", "Save, then back to the main menu", "セーブしてメインメニューへ", "저장 후 메인 메뉴로", "Сохранить и вернуться в меню", "Speichern, dann zum Hauptmenü", "Sauvegarder puis revenir au menu", "Guardar y volver al menú", "Salvar e voltar ao menu");
            R(t, "保存并退出到主菜单", "儲存並退出到主選單", "Save & quit to menu", "セーブしてメニューへ", "저장 후 메뉴로", "Сохранить и выйти в меню", "Speichern & zum Menü", "Sauvegarder et quitter vers le menu", "Guardar y salir al menú", "Salvar e sair para o menu");
            // The two keys with the (SM · Save Manager) suffix and the plain "打开存档页面" are three
            // separate dictionary keys. A caller asking for the shorter form does not get the
            // suffixed entry, so each form needs its own row. The translations shorten the suffix
            // to (SM).
            R(t, "打开存档窗口（SM · Save Manager）", "開啟存檔視窗（SM · Save Manager）", "Open the save window (SM)", "セーブ画面を開く（SM）", "세이브 창 열기 (SM)", "Открыть окно сохранений (SM)", "Speicherfenster öffnen (SM)", "Ouvrir la fenêtre de sauvegarde (SM)", "Abrir la ventana de guardado (SM)", "Abrir a janela de save (SM)");
            R(t, "打开存档页面（SM · Save Manager）", "開啟存檔頁面（SM · Save Manager）", "Open the save slots page (SM)", "セーブ一覧を開く（SM）", "세이브 목록 열기 (SM)", "Открыть список сохранений (SM)", "Speicherliste öffnen (SM)", "Ouvrir la liste des sauvegardes (SM)", "Abrir la lista de partidas (SM)", "Abrir a lista de saves (SM)");
            R(t, "打开存档页面", "開啟存檔頁面", "Open the save slots page", "セーブ一覧を開く", "세이브 목록 열기", "Открыть список сохранений", "Speicherliste öffnen", "Ouvrir la liste des sauvegardes", "Abrir la lista de partidas", "Abrir a lista de saves");
            // Keys that end in a full-width colon are message prefixes with more text appended
            // after them. The traditional Chinese and Japanese values keep the full-width colon.
            // The other columns end in an ASCII colon plus a space, so the appended part stays
            // separated. French puts a space before the colon, as in "Échec de la sauvegarde : ".
            R(t, "存档失败：", "存檔失敗：", "Save failed: ", "セーブ失敗：", "저장 실패: ", "Ошибка сохранения: ", "Speichern fehlgeschlagen: ", "Échec de la sauvegarde : ", "Error al guardar: ", "Falha ao salvar: ");
            R(t, "退出到主菜单失败：", "退出到主選單失敗：", "Quit to menu failed: ", "メニューに戻れません：", "메뉴 복귀 실패: ", "Не удалось выйти в меню: ", "Zurück zum Menü fehlgeschlagen: ", "Retour au menu impossible : ", "No se pudo volver al menú: ", "Falha ao voltar ao menu: ");
            R(t, "已存档并退出：", "已儲存並退出：", "Saved, leaving: ", "セーブして終了します：", "저장 후 나갑니다: ", "Сохранено, выходим: ", "Gespeichert, verlasse: ", "Sauvegardé, sortie : ", "Guardado, saliendo: ", "Salvo, saindo: ");
            R(t, "找不到界面，无法打开存档窗口", "找不到介面，無法開啟存檔視窗", "UI not found, cannot open the save window", "画面が見つからず開けません", "UI를 찾을 수 없어 열 수 없습니다", "Интерфейс не найден, окно не открыть", "UI nicht gefunden, Fenster kann nicht öffnen", "Interface introuvable, fenêtre impossible", "No se encontró la interfaz", "Interface não encontrada, janela não abre");
            // Some values are identical to the key or to each other, such as "操作" in three columns
            // and "Actions" in English and French. They are stored as full strings, not left
            // empty.
            R(t, "操作", "操作", "Actions", "操作", "작업", "Действия", "Aktionen", "Actions", "Acciones", "Ações");
            R(t, "＋ 新建存档", "＋ 新建存檔", "+ New save", "＋ 新規セーブ", "＋ 새 세이브", "+ Новое сохранение", "+ Neu speichern", "+ Nouvelle sauvegarde", "+ Nueva partida", "+ Novo save");
            R(t, "读取最近一档", "讀取最近一檔", "Load latest", "最新をロード", "최신 불러오기", "Загрузить последнее", "Neuestes laden", "Charger le dernier", "Cargar el más reciente", "Carregar o mais recente");
            R(t, "打开文件夹", "開啟資料夾", "Open folder", "フォルダを開く", "폴더 열기", "Открыть папку", "Ordner öffnen", "Ouvrir le dossier", "Abrir carpeta", "Abrir pasta");
            R(t, "管理", "管理", "Manage", "管理", "관리", "Управление", "Verwalten", "Gérer", "Gestionar", "Gerenciar");
            R(t, "批量管理", "批次管理", "Batch mode", "一括管理", "일괄 관리", "Пакетный режим", "Stapelmodus", "Mode groupe", "Modo lote", "Modo lote");
            R(t, "全选", "全選", "Select all", "すべて選択", "모두 선택", "Выбрать всё", "Alle auswählen", "Tout sélectionner", "Seleccionar todo", "Selecionar tudo");
            R(t, "反选", "反選", "Invert selection", "選択を反転", "선택 반전", "Инвертировать выбор", "Auswahl umkehren", "Inverser la sélection", "Invertir selección", "Inverter seleção");
            R(t, "删除所选", "刪除所選", "Delete selected", "選択を削除", "선택 항목 삭제", "Удалить выбранные", "Auswahl löschen", "Supprimer la sélection", "Borrar selección", "Excluir selecionados");
            // Wording for a two-click delete. The table holds only the text, so the label the
            // interface passes in must match these keys exactly, including the full-width
            // parentheses and the 「」 brackets in the hint below.
            R(t, "确认删除所选（再点一次）", "確認刪除所選（再點一次）", "Confirm delete selected (click again)", "選択を削除します（もう一度クリック）", "선택 항목 삭제 확인 (한 번 더)", "Подтвердить удаление (нажмите снова)", "Auswahl löschen bestätigen (erneut klicken)", "Confirmer la suppression (cliquer encore)", "Confirmar borrado (clic de nuevo)", "Confirmar exclusão (clique de novo)");
            R(t, "再点一次「确认删除」才会真的删除", "再點一次「確認刪除」才會真的刪除", "Click again to really delete it", "もう一度押すと本当に削除されます", "한 번 더 눌러야 실제로 삭제됩니다", "Нажмите ещё раз, чтобы удалить", "Erneut klicken, um wirklich zu löschen", "Cliquez encore pour supprimer vraiment", "Pulsa otra vez para borrar de verdad", "Clique de novo para excluir de verdade");
            R(t, "还没有勾选存档", "還沒有勾選存檔", "No slot selected yet", "まだ選択されていません", "아직 선택된 세이브가 없습니다", "Ничего не выбрано", "Noch nichts ausgewählt", "Aucun emplacement sélectionné", "Nada seleccionado aún", "Nenhum save selecionado");
            // Every column keeps the {0} placeholder, though its position moves: Japanese, Korean,
            // German, French, Spanish and Portuguese put it first. Formatted with 3, the English
            // reads "Deleted 3 slot(s)" and the Korean "3개 삭제됨".
            R(t, "已删除 {0} 个存档", "已刪除 {0} 個存檔", "Deleted {0} slot(s)", "{0} 件削除しました", "{0}개 삭제됨", "Удалено: {0}", "{0} gelöscht", "{0} supprimé(s)", "{0} borrada(s)", "{0} excluído(s)");
            R(t, "已选存档", "已選存檔", "Selected slot", "選択中のセーブ", "선택한 세이브", "Выбранное сохранение", "Ausgewählter Slot", "Emplacement sélectionné", "Partida seleccionada", "Save selecionado");
            R(t, "读取此档", "讀取此檔", "Load this slot", "このセーブをロード", "이 세이브 불러오기", "Загрузить это", "Diesen Slot laden", "Charger cet emplacement", "Cargar esta partida", "Carregar este save");
            R(t, "回滚上一档", "回滾上一檔", "Restore previous", "前のバックアップに戻す", "이전 백업 복원", "Откатить к предыдущему", "Vorherige Sicherung", "Restaurer la précédente", "Restaurar anterior", "Restaurar anterior");
            R(t, "删除此档", "刪除此檔", "Delete this slot", "このセーブを削除", "이 세이브 삭제", "Удалить это", "Diesen Slot löschen", "Supprimer cet emplacement", "Borrar esta partida", "Excluir este save");
            R(t, "确认删除？再点一次", "確認刪除？再點一次", "Confirm delete? click again", "削除しますか？（もう一度）", "삭제할까요? 한 번 더", "Удалить? нажмите снова", "Löschen? erneut klicken", "Supprimer ? cliquer encore", "¿Borrar? clic de nuevo", "Excluir? clique de novo");
            R(t, "存档设置", "存檔設定", "Save options", "セーブ設定", "세이브 설정", "Настройки сохранений", "Speicheroptionen", "Options de sauvegarde", "Opciones de guardado", "Opções de save");
            R(t, "设置", "設定", "Settings", "設定", "설정", "Настройки", "Einstellungen", "Paramètres", "Ajustes", "Configurações");
            R(t, "存档选项与设置 ▸", "存檔選項與設定 ▸", "Save options & settings ▸", "セーブ設定 ▸", "세이브 옵션 및 설정 ▸", "Настройки сохранений ▸", "Speicher-Optionen ▸", "Options et réglages ▸", "Opciones y ajustes ▸", "Opções e ajustes ▸");
            R(t, "← 返回存档列表", "← 返回存檔列表", "← Back to slots", "← セーブ一覧へ", "← 세이브 목록으로", "← К списку сохранений", "← Zurück zur Liste", "← Retour à la liste", "← Volver a la lista", "← Voltar à lista");
            R(t, "游戏内读档", "遊戲內讀檔", "In-game load", "ゲーム内ロード", "인게임 불러오기", "Загрузка в игре", "Laden im Spiel", "Chargement en jeu", "Carga en partida", "Carregar no jogo");
            R(t, "自动存档", "自動存檔", "Auto save", "オートセーブ", "자동 저장", "Автосохранение", "Auto-Speichern", "Sauvegarde auto", "Guardado automático", "Save automático");
            R(t, "自动存档间隔", "自動存檔間隔", "Auto save interval", "オートセーブ間隔", "자동 저장 간격", "Интервал автосохранения", "Auto-Speicher-Intervall", "Intervalle de sauvegarde auto", "Intervalo de guardado auto", "Intervalo do save automático");
            // A unit suffix meant to follow a number directly. The Korean, Latin-script and
            // Russian values begin with a space before ASCII parentheses, while traditional
            // Chinese and Japanese use full-width parentheses with no space.
            R(t, "（分钟）", "（分鐘）", " (min)", "（分）", " (분)", " (мин)", " (Min.)", " (min)", " (min)", " (min)");
            R(t, "标记作弊（成就关闭）", "標記作弊（成就關閉）", "Mark cheated (no achievements)", "チート扱い（実績無効）", "치트 표시 (업적 비활성)", "Пометить как читерский", "Als Cheat markieren", "Marquer triché", "Marcar como trampa", "Marcar como trapaça");
            R(t, "沙盒不标作弊", "沙盒不標作弊", "No cheat mark in sandbox", "サンドボックスでは除外", "샌드박스는 제외", "В песочнице не помечать", "Sandbox nicht markieren", "Pas de marque en bac à sable", "Sin marca en sandbox", "Sem marca no sandbox");
            R(t, "联机允许存读档", "連線允許存讀檔", "Allow in multiplayer", "マルチでも許可", "멀티플레이 허용", "Разрешить в мультиплеере", "Im Multiplayer erlauben", "Autoriser en multi", "Permitir en multijugador", "Permitir em multiplayer");
            R(t, "覆盖前保留上一档", "覆蓋前保留上一檔", "Keep previous backup", "上書き前にバックアップ", "덮어쓰기 전 백업", "Сохранять резервную копию", "Vorherige Sicherung behalten", "Garder une sauvegarde", "Conservar copia anterior", "Manter backup anterior");
            R(t, "绕过教程门禁", "繞過教學門檻", "Bypass tutorial gate", "チュートリアル制限を無視", "튜토리얼 제한 무시", "Обойти условие туториала", "Tutorial-Sperre umgehen", "Ignorer le tutoriel", "Saltar requisito de tutorial", "Ignorar requisito do tutorial");
            R(t, "修正读档错层", "修正讀檔錯層", "Fix load layer offset", "読込の階層ずれを修正", "불러오기 층수 보정", "Исправить сдвиг слоя", "Ladeebene korrigieren", "Corriger le décalage de couche", "Corregir desfase de capa", "Corrigir deslocamento de camada");
            // The quoted button name uses corner brackets in the key, traditional Chinese and
            // Japanese, and guillemets in Russian. The other columns use ASCII quotes, which must
            // stay escaped as \" inside the C# literal.
            R(t, "ESC 菜单「保存并退出」按钮", "ESC 選單「儲存並退出」按鈕", "ESC menu \"Save & quit\" button", "ESCメニューの「セーブして終了」ボタン", "ESC 메뉴 \"저장 후 종료\" 버튼", "Кнопка «Сохранить и выйти» в ESC", "ESC-Menü \"Speichern & beenden\"", "Bouton \"Sauvegarder et quitter\" (ESC)", "Botón \"Guardar y salir\" del menú ESC", "Botão \"Salvar e sair\" do menu ESC");
            R(t, "行为", "行為", "Behaviour", "動作", "동작", "Поведение", "Verhalten", "Comportement", "Comportamiento", "Comportamento");
            R(t, "存档标记", "存檔標記", "Save marking", "セーブの印", "세이브 표시", "Пометки сохранений", "Speicher-Kennzeichnung", "Marquage", "Marcado", "Marcação");
            R(t, "其它", "其他", "Other", "その他", "기타", "Прочее", "Sonstiges", "Autre", "Otros", "Outros");
            R(t, "界面", "介面", "Interface", "表示", "인터페이스", "Интерфейс", "Oberfläche", "Interface", "Interfaz", "Interface");
            R(t, "语言", "語言", "Language", "言語", "언어", "Язык", "Sprache", "Langue", "Idioma", "Idioma");
            R(t, "游戏模式", "遊戲模式", "Game", "ゲーム", "게임", "Игра", "Spiel", "Partie", "Juego", "Jogo");
            R(t, "沙盒模式", "沙盒模式", "Sandbox", "サンドボックス", "샌드박스", "Песочница", "Sandbox", "Bac à sable", "Sandbox", "Sandbox");
            R(t, "继续冒险", "繼續冒險", "Continue", "冒険を続ける", "계속 모험", "Продолжить", "Weiter", "Continuer", "Continuar", "Continuar");
            // Another suffix appended after other text. The English, Korean, Russian, German,
            // French, Spanish and Portuguese values start with a space, and the Chinese and
            // Japanese values start with a full-width parenthesis.
            R(t, "（角色已死亡）", "（角色已死亡）", " (character is dead)", "（キャラクターは死亡）", " (캐릭터 사망)", " (персонаж погиб)", " (Charakter ist tot)", " (personnage décédé)", " (personaje muerto)", " (personagem morto)");
            R(t, "底层", "底層", "Layer", "層", "층", "слой", "Ebene", "couche", "nivel", "camada");
            R(t, "已删除：", "已刪除：", "Deleted: ", "削除しました：", "삭제됨: ", "Удалено: ", "Gelöscht: ", "Supprimé : ", "Borrado: ", "Excluído: ");
            R(t, "已回滚：", "已回滾：", "Rolled back: ", "復元しました：", "복원됨: ", "Откат выполнен: ", "Wiederhergestellt: ", "Restauré : ", "Restaurado: ", "Restaurado: ");
            // save.sv is a file name and is copied unchanged into every column, as are the other
            // file, method and setting names in this table.
            R(t, "已铺成 save.sv：", "已鋪成 save.sv：", "Written into save.sv: ", "save.sv に書き込みました：", "save.sv로 기록됨: ", "Записано в save.sv: ", "In save.sv geschrieben: ", "Écrit dans save.sv : ", "Escrito en save.sv: ", "Gravado em save.sv: ");
            R(t, "搜索", "搜尋", "Search", "検索", "검색", "Поиск", "Suchen", "Rechercher", "Buscar", "Pesquisar");
            R(t, "输入关键字…", "輸入關鍵字…", "type to filter…", "キーワードを入力…", "키워드 입력…", "введите слово…", "Stichwort eingeben…", "saisir un mot-clé…", "escribe una palabra…", "digite uma palavra…");
            R(t, "（没有匹配的语言）", "（沒有符合的語言）", "(no language matches)", "（一致する言語がありません）", "(일치하는 언어가 없습니다)", "(ничего не найдено)", "(keine Sprache passt)", "(aucune langue ne correspond)", "(ninguna lengua coincide)", "(nenhum idioma corresponde)");
            R(t, "跟随游戏", "跟隨遊戲", "Follow game", "ゲームに合わせる", "게임 설정 따르기", "Как в игре", "Wie im Spiel", "Comme le jeu", "Según el juego", "Seguir o jogo");
            // The on/off words come in two pairs: the bare "开"/"关" and the keys with a leading
            // full-width colon. These are different dictionary keys, so each pair needs its own
            // rows. In the colon forms, the Korean, Latin-script and Russian values become " : "
            // with spaces on both sides, while traditional Chinese and Japanese keep the
            // full-width colon.
            R(t, "开", "開", "ON", "オン", "켜짐", "Вкл", "AN", "OUI", "SÍ", "LIG");
            R(t, "关", "關", "OFF", "オフ", "꺼짐", "Выкл", "AUS", "NON", "NO", "DES");
            R(t, "：开", "：開", " : ON", "：オン", " : 켜짐", " : вкл", " : AN", " : OUI", " : SÍ", " : LIG");
            R(t, "：关", "：關", " : OFF", "：オフ", " : 꺼짐", " : выкл", " : AUS", " : NON", " : NO", " : DES");
            R(t, "新名字", "新名字", "New name", "新しい名前", "새 이름", "Новое имя", "Neuer Name", "Nouveau nom", "Nombre nuevo", "Novo nome");
            // Short tags for mode and flags. "·沙盒" and "·作弊" are separate keys from the bare "沙盒"
            // and "作弊". Every column of the dotted rows keeps the leading middle dot so the tag
            // can follow another word directly. Some columns give the same value, such as "SP",
            // "MP" and "Sandbox", which are not translated in English and German.
            R(t, "单人", "單人", "SP", "ソロ", "솔로", "Одиночная", "SP", "Solo", "Un jugador", "Solo");
            R(t, "联机", "連線", "MP", "マルチ", "멀티", "Сетевая", "MP", "Multi", "Multijugador", "Multi");
            R(t, "沙盒", "沙盒", "sandbox", "サンドボックス", "샌드박스", "песочница", "Sandbox", "bac à sable", "sandbox", "sandbox");
            R(t, "作弊", "作弊", "cheated", "チート", "치트", "чит", "Cheat", "triche", "trampa", "trapaça");
            R(t, "·沙盒", "·沙盒", "·sbx", "·サンド", "·샌드", "·песоч", "·sbx", "·sable", "·sandbox", "·sandbox");
            R(t, "·作弊", "·作弊", "·cheat", "·チート", "·치트", "·чит", "·Cheat", "·triche", "·trampa", "·trapaça");
            // The empty-list hint names the new-save button using the same wording as each
            // column's own "＋ 新建存档" label above; Korean and Japanese, for example, keep the
            // full-width ＋. If one of those labels changes, the matching text here no longer lines
            // up with the button.
            R(t, "（还没有存档：进游戏按 F5，或点左边「新建存档」）", "（還沒有存檔：進遊戲按 F5，或點左邊「新建存檔」）", "(No saves yet: press F5 in game, or use \"+ New save\")", "（まだありません：ゲーム内で F5、または左の「＋ 新規セーブ」）", "(아직 없음: 인게임에서 F5, 또는 왼쪽 \"＋ 새 세이브\")", "(Пока пусто: нажмите F5 в игре или «+ Новое сохранение»)", "(Noch keine: F5 im Spiel oder \"+ Neu speichern\")", "(Aucune : F5 en jeu, ou « + Nouvelle sauvegarde »)", "(Ninguna aún: pulsa F5 o «+ Nueva partida»)", "(Nenhum ainda: F5 no jogo ou \"+ Novo save\")");
            // {0} is the slot count. Formatted with 12, the English reads "12 slots (unlimited,
            // newest first)" and the German "12 Slots (unbegrenzt, neueste zuerst)".
            R(t, "共 {0} 档（无上限，按时间倒序）", "共 {0} 檔（無上限，按時間倒序）", "{0} slots (unlimited, newest first)", "合計 {0} 件（無制限・新しい順）", "총 {0}개 (무제한, 최신순)", "Всего {0} (без ограничений, новые сверху)", "{0} Slots (unbegrenzt, neueste zuerst)", "{0} emplacements (illimité, plus récent d'abord)", "{0} partidas (sin límite, más reciente primero)", "{0} saves (ilimitado, mais recente primeiro)");
            R(t, "已选：", "已選：", "Selected: ", "選択中：", "선택: ", "Выбрано: ", "Ausgewählt: ", "Sélection : ", "Seleccionado: ", "Selecionado: ");
            R(t, "{0}{1}\u2003底层 {2} · {3} · {4}件 · {5}", "{0}{1}\u2003底層 {2} · {3} · {4}件 · {5}", "{0}{1} Layer {2} · {3} · {4} items · {5}", "{0}{1} 第{2}層 · {3} · {4}個 · {5}", "{0}{1} {2}층 · {3} · {4}개 · {5}", "{0}{1} слой {2} · {3} · {4} шт. · {5}", "{0}{1} Ebene {2} · {3} · {4} Stk. · {5}", "{0}{1} couche {2} · {3} · {4} obj. · {5}", "{0}{1} nivel {2} · {3} · {4} obj. · {5}", "{0}{1} camada {2} · {3} · {4} itens · {5}");
            R(t, "当前不在游戏世界内，无法存档", "當前不在遊戲世界內，無法存檔", "Not in a run, cannot save", "ゲーム内ではありません、セーブできません", "게임 중이 아니어서 저장할 수 없습니다", "Вы не в игре, сохранить нельзя", "Nicht im Spiel, Speichern nicht möglich", "Pas en partie, sauvegarde impossible", "No estás en partida, no se puede guardar", "Não está em jogo, não dá para salvar");
            // The setting name AllowInMultiplayer=false is copied unchanged into all nine values,
            // so the same setting name is readable whatever language is chosen.
            R(t, "联机存档被配置禁用（AllowInMultiplayer=false）", "連線存檔被設定禁用（AllowInMultiplayer=false）", "Multiplayer saving disabled (AllowInMultiplayer=false)", "マルチのセーブは無効です（AllowInMultiplayer=false）", "멀티 저장이 비활성화됨 (AllowInMultiplayer=false)", "Сохранение в мультиплеере отключено (AllowInMultiplayer=false)", "Multiplayer-Speichern deaktiviert (AllowInMultiplayer=false)", "Sauvegarde multi désactivée (AllowInMultiplayer=false)", "Guardado en multijugador desactivado (AllowInMultiplayer=false)", "Save em multiplayer desativado (AllowInMultiplayer=false)");
            // SaveGame is kept as written in every column, followed by the same prefix colon
            // convention as the other failure messages.
            R(t, "调用游戏 SaveGame 失败：", "呼叫遊戲 SaveGame 失敗：", "Game SaveGame failed: ", "SaveGame 呼び出し失敗：", "게임 SaveGame 호출 실패: ", "Ошибка вызова SaveGame: ", "SaveGame-Aufruf fehlgeschlagen: ", "Échec de SaveGame : ", "Fallo de SaveGame: ", "Falha no SaveGame: ");
            R(t, "游戏没有产出 save.sv（可能处于不允许存档的层）", "遊戲沒有產出 save.sv（可能處於不允許存檔的層）", "The game produced no save.sv (this layer may forbid saving)", "save.sv が生成されませんでした（この階層は保存不可？）", "save.sv가 생성되지 않았습니다 (저장 불가 층일 수 있음)", "save.sv не создан (возможно, на этом слое нельзя)", "Keine save.sv erzeugt (Ebene erlaubt Speichern evtl. nicht)", "Aucun save.sv produit (couche non autorisée ?)", "No se generó save.sv (¿capa no permitida?)", "Nenhum save.sv gerado (a camada pode não permitir)");
            R(t, "写入存档槽失败：", "寫入存檔槽失敗：", "Failed to write slot: ", "スロットへの書き込み失敗：", "슬롯 쓰기 실패: ", "Ошибка записи слота: ", "Slot schreiben fehlgeschlagen: ", "Écriture de l'emplacement impossible : ", "Error al escribir la partida: ", "Falha ao gravar o save: ");
            // Two keys for a missing slot. The colon form is a prefix for a slot name that
            // follows, and the bare form is a complete message. The same prefix/message split is
            // used elsewhere in the table, and each half needs its own row.
            R(t, "槽不存在：", "槽不存在：", "Slot not found: ", "スロットがありません：", "슬롯이 없습니다: ", "Слот не найден: ", "Slot nicht gefunden: ", "Emplacement introuvable : ", "Partida no encontrada: ", "Save não encontrado: ");
            R(t, "槽不存在", "槽不存在", "Slot not found", "スロットがありません", "슬롯이 없습니다", "Слот не найден", "Slot nicht gefunden", "Emplacement introuvable", "Partida no encontrada", "Save não encontrado");
            R(t, "槽里没有 save.sv：", "槽裡沒有 save.sv：", "Slot has no save.sv: ", "スロットに save.sv がありません：", "슬롯에 save.sv 없음: ", "В слоте нет save.sv: ", "Kein save.sv im Slot: ", "Pas de save.sv dans l'emplacement : ", "La partida no tiene save.sv: ", "O save não tem save.sv: ");
            R(t, "铺档失败：", "鋪檔失敗：", "Failed to deploy the save: ", "セーブの展開に失敗：", "세이브 적용 실패: ", "Ошибка развёртывания: ", "Einsetzen fehlgeschlagen: ", "Déploiement impossible : ", "Error al aplicar la partida: ", "Falha ao aplicar o save: ");
            R(t, "删除失败：", "刪除失敗：", "Delete failed: ", "削除失敗：", "삭제 실패: ", "Ошибка удаления: ", "Löschen fehlgeschlagen: ", "Échec de la suppression : ", "Error al borrar: ", "Falha ao excluir: ");
            R(t, "名字不合法", "名字不合法", "Invalid name", "名前が不正です", "이름이 올바르지 않습니다", "Недопустимое имя", "Ungültiger Name", "Nom invalide", "Nombre no válido", "Nome inválido");
            R(t, "目标名字已存在", "目標名字已存在", "Target name already exists", "同じ名前が既にあります", "같은 이름이 이미 있습니다", "Такое имя уже есть", "Name existiert bereits", "Nom déjà utilisé", "Ese nombre ya existe", "Esse nome já existe");
            R(t, "改名失败：", "改名失敗：", "Rename failed: ", "名前の変更に失敗：", "이름 변경 실패: ", "Ошибка переименования: ", "Umbenennen fehlgeschlagen: ", "Échec du renommage : ", "Error al renombrar: ", "Falha ao renomear: ");
            R(t, "这个槽没有上一档备份", "這個槽沒有上一檔備份", "This slot has no previous backup", "このスロットにバックアップはありません", "이 슬롯에는 백업이 없습니다", "У слота нет резервной копии", "Keine vorherige Sicherung", "Aucune sauvegarde précédente", "Esta partida no tiene copia previa", "Este save não tem backup anterior");
            R(t, "回滚失败：", "回滾失敗：", "Rollback failed: ", "復元に失敗：", "되돌리기 실패: ", "Ошибка отката: ", "Wiederherstellen fehlgeschlagen: ", "Échec de la restauration : ", "Error al restaurar: ", "Falha ao restaurar: ");
            R(t, "打开目录失败：", "開啟目錄失敗：", "Cannot open the folder: ", "フォルダを開けません：", "폴더 열기 실패: ", "Не удалось открыть папку: ", "Ordner öffnen fehlgeschlagen: ", "Impossible d'ouvrir le dossier : ", "No se puede abrir la carpeta: ", "Não foi possível abrir a pasta: ");
            R(t, "已打开：", "已開啟：", "Opened: ", "開きました：", "열었습니다: ", "Открыто: ", "Geöffnet: ", "Ouvert : ", "Abierto: ", "Aberto: ");
            // This key differs from "找不到界面，无法打开存档窗口" above even though several translations read
            // the same. A caller using one key gets nothing registered under the other.
            R(t, "找不到 UI，无法打开存档页", "找不到 UI，無法開啟存檔頁", "UI not found, cannot open the save page", "UI が見つからず開けません", "UI를 찾을 수 없어 열 수 없습니다", "Интерфейс не найден", "UI nicht gefunden", "Interface introuvable", "No se encontró la interfaz", "Interface não encontrada");
            // Two separate keys for in-game loading being off. The second includes "=false" and
            // points to the pause menu. Both keep ExperimentalInGameLoad unchanged in every value.
            R(t, "游戏内读档没开：在「存档」分页里选档，或打开 ExperimentalInGameLoad", "遊戲內讀檔沒開：在「存檔」分頁裡選檔，或開啟 ExperimentalInGameLoad", "In-game load is off: pick a slot in the save page, or enable ExperimentalInGameLoad", "ゲーム内ロードが無効：セーブ画面で選ぶか ExperimentalInGameLoad を有効に", "인게임 불러오기 꺼짐: 세이브 화면에서 선택하거나 ExperimentalInGameLoad 켜기", "Загрузка в игре отключена: выберите слот на странице сохранений или включите ExperimentalInGameLoad", "Laden im Spiel aus: Slot auf der Speicherseite wählen oder ExperimentalInGameLoad aktivieren", "Chargement en jeu désactivé : choisissez un emplacement ou activez ExperimentalInGameLoad", "Carga en partida desactivada: elige una partida o activa ExperimentalInGameLoad", "Carga no jogo desativada: escolha um save ou ative ExperimentalInGameLoad");
            R(t, "游戏内读档没开（ExperimentalInGameLoad=false）：先在暂停菜单里选档", "遊戲內讀檔沒開（ExperimentalInGameLoad=false）：先在暫停選單裡選檔", "In-game load off (ExperimentalInGameLoad=false): pick a slot from the pause menu", "ゲーム内ロード無効（ExperimentalInGameLoad=false）：ポーズメニューから選んでください", "인게임 불러오기 꺼짐 (ExperimentalInGameLoad=false): 일시정지 메뉴에서 선택하세요", "Загрузка в игре отключена (ExperimentalInGameLoad=false): выберите слот в меню паузы", "Laden im Spiel aus (ExperimentalInGameLoad=false): Slot im Pausenmenü wählen", "Chargement en jeu désactivé (ExperimentalInGameLoad=false) : passez par le menu pause", "Carga en partida desactivada (ExperimentalInGameLoad=false): usa el menú de pausa", "Carga no jogo desativada (ExperimentalInGameLoad=false): use o menu de pausa");
            R(t, "没有选中存档槽", "沒有選中存檔槽", "No slot selected", "スロットが選択されていません", "선택된 세이브가 없습니다", "Слот не выбран", "Kein Slot ausgewählt", "Aucun emplacement sélectionné", "Ninguna partida seleccionada", "Nenhum save selecionado");
            // A pair of mismatch messages, one for a sandbox save and one for a normal save.
            // Several columns shorten the text and drop the second clause; only the key must stay
            // identical to what the caller passes.
            R(t, "这是沙盒存档，只能在沙盒场地里读", "這是沙盒存檔，只能在沙盒場地裡讀", "This is a sandbox save; load it in the sandbox", "これはサンドボックスのセーブです", "샌드박스 세이브입니다", "Это сохранение песочницы", "Das ist ein Sandbox-Spielstand", "Sauvegarde bac à sable", "Es una partida sandbox", "É um save de sandbox");
            R(t, "这是实机存档，沙盒场地里读不了", "這是實機存檔，沙盒場地裡讀不了", "This is a normal save; it cannot be loaded in the sandbox", "通常のセーブです（サンドボックスでは不可）", "일반 세이브입니다 (샌드박스 불가)", "Обычное сохранение, в песочнице нельзя", "Normale Sicherung, nicht in der Sandbox", "Sauvegarde normale, pas en bac à sable", "Partida normal, no se puede en sandbox", "Save normal, não carrega no sandbox");
            R(t, "正在读档：", "正在讀檔：", "Loading: ", "ロード中：", "불러오는 중: ", "Загрузка: ", "Lade: ", "Chargement : ", "Cargando: ", "Carregando: ");
            R(t, "已存档：", "已存檔：", "Saved: ", "セーブしました：", "저장됨: ", "Сохранено: ", "Gespeichert: ", "Sauvegardé : ", "Guardado: ", "Salvo: ");
            R(t, "已改名：", "已改名：", "Renamed: ", "名前を変更しました：", "이름 변경됨: ", "Переименовано: ", "Umbenannt: ", "Renommé : ", "Renombrado: ", "Renomeado: ");
            R(t, "已自动存档：", "已自動存檔：", "Auto-saved: ", "オートセーブしました：", "자동 저장됨: ", "Автосохранение: ", "Auto-gespeichert: ", "Sauvegarde auto : ", "Guardado automático: ", "Salvo automaticamente: ");
            R(t, "读档失败：", "讀檔失敗：", "Load failed: ", "ロード失敗：", "불러오기 실패: ", "Ошибка загрузки: ", "Laden fehlgeschlagen: ", "Échec du chargement : ", "Error al cargar: ", "Falha ao carregar: ");
            // A complete message stored separately from the "读档失败：" prefix key above, even though
            // it starts with the same characters. Dictionary keys are compared as whole strings,
            // so sharing a prefix links nothing.
            R(t, "读档失败：找不到主菜单脚本", "讀檔失敗：找不到主選單腳本", "Load failed: main menu script not found", "ロード失敗：メインメニューが見つかりません", "불러오기 실패: 메인 메뉴를 찾을 수 없습니다", "Ошибка: не найдено главное меню", "Fehler: Hauptmenü nicht gefunden", "Échec : menu principal introuvable", "Error: no se encontró el menú principal", "Falha: menu principal não encontrado");
            // BypassTutorialGate is kept unchanged in every value so the name matches the setting
            // in any language.
            R(t, "原版要求先做完基础教程才能读档（BypassTutorialGate 可关掉这条限制）", "原版要求先做完基礎教學才能讀檔（BypassTutorialGate 可關掉這條限制）", "Vanilla requires finishing the tutorial first (BypassTutorialGate turns this off)", "チュートリアル完了が条件です（BypassTutorialGate で解除）", "원작은 튜토리얼 완료가 필요합니다 (BypassTutorialGate로 해제)", "Нужно пройти туториал (BypassTutorialGate отключает это)", "Tutorial nötig (BypassTutorialGate hebt das auf)", "Tutoriel requis (BypassTutorialGate le désactive)", "Requiere el tutorial (BypassTutorialGate lo desactiva)", "Requer tutorial (BypassTutorialGate desativa)");
            // The key and the traditional Chinese value use the arrow "→", while all the other
            // columns write it as ASCII "->". The caller's key must therefore contain "→" to match
            // this row.
            R(t, "没做完基础教程 → 走直连读档", "沒做完基礎教學 → 走直連讀檔", "Tutorial not finished -> direct load", "チュートリアル未完了 → 直接ロード", "튜토리얼 미완료 → 직접 불러오기", "Туториал не пройден -> прямая загрузка", "Tutorial offen -> direktes Laden", "Tutoriel non terminé -> chargement direct", "Tutorial sin terminar -> carga directa", "Tutorial não concluído -> carga direta");
            // The last row. Adding a new text means one more R call with exactly nine values in
            // the same column order; the compiler rejects a call with a missing or extra argument,
            // but not one with arguments in the wrong order.
            R(t, "当前模式还没有任何存档槽", "當前模式還沒有任何存檔槽", "No slots in this mode yet", "このモードのセーブはまだありません", "이 모드에는 세이브가 없습니다", "В этом режиме пока нет сохранений", "Noch keine Slots in diesem Modus", "Aucun emplacement dans ce mode", "Aún no hay partidas en este modo", "Ainda não há saves neste modo");
        }
    }
}
