/*
 * Groups jobs into queues keyed by their interval, stored as a decimal string such as "300". It
 * keeps two summary times over all queue intervals: a sleep time folded through calculations.GCD
 * and a reset time folded through calculations.LCM. Jobs enter through CreateAndAddJob, which
 * reuses the queue with the same interval or creates and registers a new one. ClearSchedule
 * empties everything and sets both times back to 0, the value that makes the next added interval
 * start the running totals afresh.
 */
using System;
using System.Collections.Generic;
using PelveVik.Utils;
 
namespace PelveVik
{
    internal class Scheduler
    {
        private Queue<SchedulerQueue> scheduleQueue; 
        private int sleeptime;
        private int maxtime;
        private string scheduleName; 
         
        
        public Queue<SchedulerQueue> queue
        { 
            get
            {
                return scheduleQueue;
            }
             
        }

        public int timeSleep { 
            get {
                return sleeptime;
            } 
        } 
        
        public int resetTime{
            get{
                return maxtime;
            }
        }
        
        public Scheduler() 
        {
            scheduleQueue = new Queue<SchedulerQueue>();
            scheduleName = "Default";
            sleeptime = 0;
            maxtime = 0;
        }

        public Scheduler(string name)
        {
            scheduleQueue = new Queue<SchedulerQueue>();
            scheduleName = name;
            sleeptime = 0;
            maxtime = 0;
        }
        
        /// <summary>
        /// Zero marks that no interval has been added yet, so the first interval is taken
        /// unchanged; each later one is combined with the running value.
        /// </summary>
        private int GetSleepTime(int current, int jobtime)
        {
            int returntime = 0;
            if(current == 0)
            {
                returntime = jobtime;
            }
            else 
            {
                returntime = calculations.GCD(current, jobtime);
            }
            return returntime;
        }
        
        /// <summary>
        /// Same zero rule as GetSleepTime, combining intervals through calculations.LCM instead.
        /// </summary>
        private int GetMaxTime(int current, int jobtime)
        {
            int returntime = 0;
            if(current == 0)
            {
                returntime = jobtime;
            }
            else 
            {
                returntime = calculations.LCM(current, jobtime);
            }
            return returntime;
        }

        public void AddScheduleQueue(SchedulerQueue queue)
        {
            scheduleQueue.Enqueue(queue);
            // int.Parse throws FormatException for a non-numeric name. By that point the queue is
            // already enqueued, and both times stay unchanged.
            sleeptime = GetSleepTime(sleeptime, int.Parse(queue.name));
            maxtime = GetMaxTime(maxtime, int.Parse(queue.name));
        }
        
        /// <summary>
        /// Linear search by exact, case-sensitive name; it returns the first match, or null if
        /// there is none.
        /// </summary>
        public SchedulerQueue GetScheduleQueue(string name)
        {
            foreach (SchedulerQueue queue in scheduleQueue)
            {
                if (queue.name.Equals(name)){
                    return queue;
                }
            }
            return null;
        }
        
        public void ClearSchedule()
        {    
            while (scheduleQueue.Count > 0)
            {   
                SchedulerQueue template = scheduleQueue.Dequeue();
                template.ClearScheduleQueue();
            } 
            // The queue is already empty after the loop. Resetting the times to zero is what lets
            // the next AddScheduleQueue seed them from its own interval.
            scheduleQueue.Clear();
            sleeptime = 0;
            maxtime = 0;
        }
        
        public void CreateAndAddJob(string jName,int jTime)
        {
            SchedulerJob job = new SchedulerJob(jName, jTime);
            // Queue names come from jTime.ToString(), so a job with time 300 joins queue "300";
            // this lookup keeps one queue per interval.
            SchedulerQueue template = GetScheduleQueue(jTime.ToString());

            if (template == null)
            {
                template = new SchedulerQueue(jTime.ToString());
                AddScheduleQueue(template);
            }
            template.AddSchedule(job);
        }
        
        public void PrintScheduleDetails()
        {    
            Global.log.PrintHeader(sleeptime+"  "+maxtime);
            foreach (SchedulerQueue template in scheduleQueue)
            { 
                
                Global.log.PrintHeader(template.name);
                template.PrintScheduleDetails();
             
            }            
        }
    
    }
    
}
