/*
 * COM-visible bridge whose public methods ask a HomeView to load more preview content: the next
 * JSON batch, the next lazy page, a range of spreadsheet rows or a whole sheet. Each method only
 * queues the load on the application dispatcher with BeginInvoke and returns at once, so the
 * caller never waits for the load or sees its errors.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace PstSplit.Views
{
    [ComVisible(true)]
    public class PreviewScriptBridge
    {
        private readonly HomeView _owner;

        public PreviewScriptBridge(HomeView owner)
        {
            try
            {
                // A null owner throws ArgumentNullException, which the catch rethrows unchanged,
                // so construction fails instead of leaving a bridge with no target.
                _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public void RequestJsonBatch()
        {
            try
            {
                // The async lambda becomes an async void Action, so the inner try is the only
                // place its exceptions can be caught; cancellation and every other failure are
                // dropped and nothing is reported back.
                Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await _owner.LoadNextJsonBatchAsync();
                    }
                    catch (OperationCanceledException)
                    {
                        // user switched preview mode
                    }
                    catch (Exception ex)
                    {
                       
                    }
                }));
            }
            catch (Exception ex)
            {
             
            }
        }

        public void RequestNextPage()
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await _owner.LoadNextLazyPageBatchAsync();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                       
                    }
                }));
            }
            catch (Exception ex)
            {
                
            }
        }

        public void RequestRows(int sheetIndex, int startRow)
        {
            try
            {
                // sheetIndex and startRow are passed to the owner unchecked; their valid ranges
                // are whatever LoadExcelRowsOnDemandAsync accepts.
                Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await _owner.LoadExcelRowsOnDemandAsync(sheetIndex, startRow);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                      
                    }
                }));
            }
            catch (Exception ex)
            {
              
            }
        }

        /// <summary>
        /// Same dispatch pattern as RequestRows, but loads a whole sheet by index.
        /// </summary>
        public void RequestSheet(int sheetIndex)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await _owner.LoadExcelSheetOnDemandAsync(sheetIndex);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                       
                    }
                }));
            }
            catch (Exception ex)
            {
               
            }
        }
    }
}
