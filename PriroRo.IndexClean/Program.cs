/*
 * Runs a console menu loop that reads one number per line and runs the matching cleaning or
 * listing task, repeating until 0 is entered. Each task is awaited before the next prompt, and the
 * inner catch logs any exception it throws, so the loop keeps going. Option 5 takes two steps: the
 * indices are echoed with positions, then a second line picks the position to clear.
 */
using PriroRo.IndexClean.Business;
using PriroRo.IndexClean.Infrastructure;
using ShellProgressBar;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PriroRo.IndexClean
{
    class Program
    {
        static string Title = "索引数据清洗工具（文件、文件夹）";

        static async Task Main(string[] args)
        {
            LogHelper.Info(Title);
            try
            {
                while (true)
                {
                    LogHelper.Info("[0：退出] 1:文件异常索引删除 2:文件夹异常索引删除 3:文件待索引状态变更为异常索引 4:索引列表 5:选择清空索引 6:重新索引文件夹");
                    // ReadLine returns null at end of input; null matches no case and falls to the
                    // default branch.
                    var key = Console.ReadLine();
                    try
                    {
                        switch (key)
                        {
                            case "0":
                                // Returning here skips nothing: the final "结束" log in the outer
                                // finally still runs.
                                return;
                            case "1":
                                await new FileIndex().ExecuteAsync();
                                LogHelper.Info("文件异常索引任务结束");
                                break;
                            case "2":
                                await new FolderIndex().ExecuteAsync();
                                LogHelper.Info("文件夹异常索引任务结束");
                                break;
                            case "3":
                                await new FileIndex().ChangeFileToFailureState();
                                LogHelper.Info("文建索引状态任务结束");
                                break;
                            case "4":
                                await new ESIndex().ShowIndexListAsync();
                                break;
                            case "5":
                                var arr = await new ESIndex().ShowIndexSelectAsync();
                                if (arr != null)
                                {
                                    LogHelper.Info("输入操作索引序号");
                                    var no = Console.ReadLine();
                                    // int.Parse throws on non-numeric input and the array access
                                    // throws on out-of-range numbers; the inner catch logs either,
                                    // and the menu is shown again.
                                    await new ESIndex().ClearIndexAsync(arr[int.Parse(no)]);
                                }
                                else
                                {
                                    LogHelper.Warn("暂无操作索引");
                                }
                                break;
                            case "6":
                                await new FolderIndex().ExecuteIndexAsync();
                                break;
                            default:
                                LogHelper.Warn("错误编号");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by exceptions raised outside the inner try, such as from the prompt
                // log or ReadLine.
                LogHelper.Error(ex);
            }
            finally
            {
                LogHelper.Info("结束");
            }
        }

        /// <summary>
        /// Sets the window title, widens the console to at least 120 columns, then shows a 10-step
        /// progress bar ticking every 0.1 s, about one second in all.
        /// </summary>
        private static void Progress()
        {
            Console.Title = Title;
            LogHelper.Info(string.Format("宽度：{0}", Console.WindowWidth));
            if (Console.WindowWidth < 120)
            {
                Console.SetWindowSize(120, 500);
                Console.WindowWidth = 120;
            }

            var options = new ProgressBarOptions
            {
                ProgressCharacter = '-',
                ProgressBarOnBottom = true
            };
            using (var pbar = new ProgressBar(10, Title, options))
            {
                for (var i = 0; i < 10; i++)
                {
                    pbar.Tick("正在初始化中……");
                    Thread.Sleep(TimeSpan.FromSeconds(0.1));
                }
            }
        }
    }
}
