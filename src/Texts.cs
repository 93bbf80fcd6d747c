/*
 * Holds the player-facing messages in five languages and looks them up by a fixed key, turning
 * game or system language names into one of the table's language names and falling back to
 * English.
 */
using System; using System.Collections.Generic;
namespace AttackRescue { public static class Texts { public static readonly string[] Keys={"down","help","time","giveup","revived","reset","sync","conflict","version","progress","error","sync_delayed"};
 public static readonly Dictionary<string,string[]> Languages=new Dictionary<string,string[]>
 { {"English",new[]{"FALLEN","Allies: attack to revive","Death in {0}s","Hold {0} for 3s to give up","Revived","Next fall: 1 segment","Synchronizing rescue state…","Attack Rescue disabled: another revival mod is active.","Attack Rescue: install the same version on every client and server.","Rescue {0}%","Rescue data error. See BepInEx log.","Waiting for server character data. Check server logs."}},
   {"Chinese",new[]{"已倒地","队友攻击你即可推进救援","距离死亡 {0} 秒","长按 {0} 3 秒放弃救援","已被救起","倒地等级已重置，下次为 1 条","正在同步救援状态…","攻击救援已停用：检测到其他复活模组。","攻击救援：所有玩家和服务器必须安装相同版本。","救援进度 {0}%","救援数据异常，请查看 BepInEx 日志。","等待服务器确认角色数据，请检查服务器日志。"}},
   {"Russian",new[]{"ПРИ СМЕРТИ","Союзники: атакуйте, чтобы оживить","До смерти: {0} с","Удерживайте {0} 3 с, чтобы сдаться","Вы оживлены","Следующее падение: 1 сегмент","Синхронизация состояния…","Attack Rescue отключён: активен другой мод воскрешения.","Attack Rescue: установите одинаковую версию на всех клиентах и сервере.","Спасение: {0}%","Ошибка данных спасения. См. журнал BepInEx.","Ожидание данных персонажа. Проверьте журнал сервера."}},
   {"Portuguese_Brazilian",new[]{"CAÍDO","Aliados: ataquem para reanimar","Morte em {0}s","Segure {0} por 3s para desistir","Você foi reanimado","Próxima queda: 1 segmento","Sincronizando estado de resgate…","Attack Rescue desativado: outro mod de reanimação está ativo.","Attack Rescue: instale a mesma versão em todos os clientes e no servidor.","Resgate: {0}%","Erro nos dados de resgate. Veja o log do BepInEx.","Aguardando dados do personagem. Verifique o log do servidor."}},
   {"Spanish",new[]{"ABATIDO","Aliados: atacad para reanimar","Muerte en {0}s","Mantén {0} durante 3s para rendirte","Te han reanimado","Próxima caída: 1 segmento","Sincronizando el estado de rescate…","Attack Rescue desactivado: hay otro mod de reanimación activo.","Attack Rescue: instala la misma versión en todos los clientes y el servidor.","Rescate: {0}%","Error de datos de rescate. Consulta el registro de BepInEx.","Esperando datos del personaje. Revisa el registro del servidor."}} };
 /// <summary>
 /// Input is lowercased, hyphens become underscores and spaces are removed, so "pt-BR" becomes
 /// "pt_br" and maps to Portuguese_Brazilian; null or anything unknown maps to English.
 /// </summary>
 public static string Normalize(string language){switch((language??"").ToLowerInvariant().Replace("-","_").Replace(" ","")){case "zh":case "zh_cn":case "chinese":case "简体中文":return "Chinese";case "ru":case "russian":return "Russian";case "pt_br":case "portuguese_brazilian":case "brazilianportuguese":return "Portuguese_Brazilian";case "es":case "spanish":return "Spanish";default:return "English";}}
 /// <summary>
 /// An unknown key is returned unchanged. Without arguments the raw text comes back with any {0}
 /// left in place; for example, Get("pt-BR","progress",50) gives "Resgate: 50%".
 /// </summary>
 public static string Get(string language,string key,params object[] args){int i=Array.IndexOf(Keys,key);if(i<0)return key;string text=Languages[Normalize(language)][i];return args.Length==0?text:string.Format(text,args);} } }
