/*
 * FIFO list of jobs sharing one interval, named by that interval's string so Scheduler can find it
 * by name and parse the name back to a number. Printing walks the jobs in insertion order.
 */
using System;
using System.Collections.Generic;
using PelveVik.Utils;

namespace PelveVik
{
    internal class SchedulerQueue
    {
        private Queue<SchedulerJob> jobQueue;
        private String queueName;
        
        public Queue<SchedulerJob> queue
        { 
            get {
                 return jobQueue;
            } 
        } 
        
        public SchedulerQueue() 
        {
            jobQueue = new Queue<SchedulerJob>();
            // The default name "300" matches SchedulerJob's default interval. It must stay
            // numeric, because Scheduler.AddScheduleQueue parses it.
            queueName = "300";
        }
         
        public SchedulerQueue(string name)
        {
            jobQueue = new Queue<SchedulerJob>();
            queueName = name;
        }
        
        public void AddSchedule(SchedulerJob job){
            jobQueue.Enqueue(job);
        }
        
        public void ClearScheduleQueue()
        {    
            jobQueue.Clear();
        }
        
        public string name
        { 
            get {
                 return queueName;
            } 
        } 
        
        public void PrintScheduleDetails(){
             foreach (SchedulerJob job in jobQueue)
            { 
                job.PrintScheduleDetails();
             
            }  
        }
    }
}
